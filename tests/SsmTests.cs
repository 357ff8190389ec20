/*
 * Drives the ssm helper through HelperProcess, against the YDL.NE.DLL device stub and, with the
 * extra argument mock, the helper's mock mode. Each reply's data carries status 1 on success, or
 * -1 with errstr on failure; status queries nest their value in result.status. Each test starts
 * its own helper, and the using statement kills it when the test ends.
 */
using System;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    public class SsmTests
    {
        static int Status(JsonObject reply) => (int)reply["status"];
        static int Result(JsonObject reply) => (int)reply["result"]["status"];

        static void AssertFails(string errstr, JsonObject reply)
        {
            Assert.Equal(-1, Status(reply));
            Assert.Equal(errstr, (string)reply["errstr"]);
        }

        [Fact]
        public void DeviceCommandsDriveTheKioskAfterInit()
        {
            using var ssm = new HelperProcess("ssm.dll", AppContext.BaseDirectory);
            // Before ssm_init, commands fail with Not Initialized.
            AssertFails("Not Initialized", ssm.Request("ssm_hmd_up"));

            // errstr equals the text the device stub sets for an empty name, so the device
            // library's own error reaches the reply.
            AssertFails("Init failed: no device name given", ssm.Request("ssm_init", new { device_name = "" }));
            Assert.Equal(1, Status(ssm.Request("ssm_init", new { device_name = "kiosk" })));
            Assert.Equal(1, Result(ssm.Request("ssm_hmd_status")));

            Assert.Equal(1, Status(ssm.Request("ssm_hmd_down")));
            Assert.Equal(0, Result(ssm.Request("ssm_hmd_status")));
            Assert.Equal(1, Status(ssm.Request("ssm_hmd_up")));
            Assert.Equal(1, Result(ssm.Request("ssm_hmd_status")));

            Assert.Equal(0, Result(ssm.Request("ssm_drawer_status")));
            Assert.Equal(1, Status(ssm.Request("ssm_open_drawer")));
            Assert.Equal(1, Result(ssm.Request("ssm_drawer_status")));

            foreach (string opcode in new[] { "ssm_open_uv", "ssm_close_uv", "ssm_open_fan", "ssm_close_fan" })
            {
                Assert.Equal(1, Status(ssm.Request(opcode)));
            }
            // 0 matches the stub's fixed sense value; simulating a body is refused when the helper
            // runs without mock.
            Assert.Equal(0, Result(ssm.Request("ssm_body_on_status")));
            AssertFails("Only for Mock hw", ssm.Request("ssm_simulate_body_on_off"));

            // The disconnected operation makes the helper exit.
            ssm.Send("disconnected");
            Assert.True(ssm.Exited());
        }

        [Fact]
        public void MockSimulatesSomebodyComingAndGoing()
        {
            using var ssm = new HelperProcess("ssm.dll", AppContext.BaseDirectory, "mock");
            // Mock mode still needs ssm_init first.
            AssertFails("Not Initialized", ssm.Request("ssm_simulate_body_on_off"));

            Assert.Equal(1, Status(ssm.Request("ssm_init", new { device_name = "kiosk" })));
            Assert.Equal(0, Result(ssm.Request("ssm_body_on_status")));
            // Each simulate call flips the reported body state, from 0 to 1 and back.
            Assert.Equal(1, Status(ssm.Request("ssm_simulate_body_on_off")));
            Assert.Equal(1, Result(ssm.Request("ssm_body_on_status")));
            Assert.Equal(1, Status(ssm.Request("ssm_simulate_body_on_off")));
            Assert.Equal(0, Result(ssm.Request("ssm_body_on_status")));
        }

        [Fact]
        public void BadInitIsSkippedSplitMessagesAreReadWholeAndAClosedPipeEndsSsm()
        {
            using var ssm = new HelperProcess("ssm.dll", AppContext.BaseDirectory, "mock");
            // An init without device_name and one with a number instead of a string both go
            // unanswered; the valid init after them must get the next reply, which shows nothing
            // was queued for the bad ones.
            ssm.Send("ssm_init", new { });
            ssm.Send("ssm_init", new { device_name = 7 });
            Assert.True(ssm.NothingReceived(500));

            string sent = ssm.Send("ssm_init", new { device_name = "kiosk" }, inPieces: true);
            JsonObject reply = ssm.Receive();
            Assert.Equal(sent, (string)reply["opid"]);
            Assert.Equal(1, Status(reply["data"].AsObject()));

            // Closing the pipe ends ssm without any disconnected message.
            ssm.ClosePipe();
            Assert.True(ssm.Exited());
        }
    }
}
