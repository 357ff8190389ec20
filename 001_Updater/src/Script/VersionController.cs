/*
 * Downloads the remote version list as a JSON array from UpdateHandler.DownUrl and turns each
 * dotted version into a comparable integer, remembering the highest. It converts the registry
 * version read by UpdateHandler.Init the same way. Init must run after DownUrl is set and after
 * UpdateHandler.Init.
 */
using System.Text.RegularExpressions;
using Common;
using Newtonsoft.Json;

namespace Updater.Script
{
    partial class VersionController : Singleton<VersionController>
    {
        public Version[] remoteVersionList;
        public int LastVersionIndex { get; private set; }

        public string LocalVersion { get; private set; }
        public int LocalVersionNumber { get; private set; }
        public Version LastVersion { get { return remoteVersionList[LastVersionIndex]; } }

        public void Init()
        {
            UpdateRemoteLastVersion();
            UpdateLocalVersion();
        }

        public void UpdateRemoteLastVersion()
        {
            string json;
            using (HttpHelper http = new HttpHelper())
            {
                json = http.DownloadString(Singleton<UpdateHandler>.Instance.DownUrl);
            }

            remoteVersionList = JsonConvert.DeserializeObject<Version[]>(json);
            LastVersionIndex = 0;
            // Entries with a malformed version keep whatever versionNumber the JSON held. Because
            // the comparison is strict, ties keep the earliest entry.
            for (int i = 0; i < remoteVersionList.Length; i++)
            {
                Version item = remoteVersionList[i];
                if (CheckVersionFormat(item.version))
                {
                    item.versionNumber = GetVersionNumber(item.version);
                }

                if (item.versionNumber > remoteVersionList[LastVersionIndex].versionNumber)
                {
                    LastVersionIndex = i;
                }
            }
        }

        /// <summary>
        /// Packs the parts as major * 10000 + minor * 100 + patch, so "1.2.3" gives 10203 and "1.2"
        /// gives 10200. A string with no dot, including "", throws on splitList[1] and returns -1,
        /// and a non-numeric part parses as 0.
        /// </summary>
        public int GetVersionNumber(string version)
        {
            int versionNumber = 0;
            string[] splitList = version.Split('.');
            int x = -1;
            int y = -1;
            int z = -1;

            try
            {
                int.TryParse(splitList[0], out x);
                int.TryParse(splitList[1], out y);
                int.TryParse(splitList.Length > 2 ? splitList[2] : "0", out z);
            }
            catch (System.Exception)
            {
                return -1;
            }

            versionNumber += x * 10000;
            versionNumber += y * 100;
            versionNumber += z;

            return versionNumber;
        }

        public void UpdateLocalVersion()
        {
            LocalVersion = Singleton<UpdateHandler>.Instance.LocalVersion;
            LocalVersionNumber = GetVersionNumber(LocalVersion);
        }

        /// <summary>
        /// Accepts two or more dot-separated parts made only of digits. "1.2.3" passes, while "1",
        /// "1.2a" and "1..2" fail.
        /// </summary>
        public bool CheckVersionFormat(string version)
        {
            Regex numberReg = new Regex("^[0-9]+$");

            string[] numberList = version.Split('.');
            if (numberList.Length < 2)
            {
                return false;
            }

            foreach (string item in numberList)
            {
                if (!numberReg.IsMatch(item))
                {
                    return false;
                }
            }


            return true;
        }
    }
}
