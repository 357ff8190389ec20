/*
 * Wraps one registry subkey opened for writing. A failed or missing open leaves the key null,
 * reads then return an empty string, and failures are logged as warnings instead of thrown.
 */
using System;
using Microsoft.Win32;

using Common;

namespace Updater.Script
{
    public class RegistryHelper
    {
        private RegistryKey registrykey = null;

        public RegistryHelper(RegistryKey key, string root)
        {
            try
            {
                // OpenSubKey returns null when the subkey does not exist, so registrykey can be
                // null without any exception.
                registrykey = key.OpenSubKey(root, true);
            }
            catch (Exception e)
            {
                registrykey = null;
                Logger.Warning("[Registry Helper] Exception:" + e.Message);
            }
        }

        public void SetValue(string key, string value)
        {
            try
            {
                // With a null key this call throws, and the catch logs it as a warning.
                registrykey.SetValue(key, value);
            }
            catch (Exception e)
            {
                Logger.Warning("[Registry SetValue] Exception:" + e.Message);
            }            
        }

        public string GetValue(string key)
        {
            if (registrykey == null)
            {
                return "";
            }

            try
            {
                object value = registrykey.GetValue(key);
                // A value name that is not present yields null, which is reported as "" like the
                // other failures.
                if (value == null)
                {
                    return "";
                }

                return value.ToString();
            }
            catch (Exception e)
            {
                Logger.Warning("[Registry GetValue] Exception:" + e.Message);
                return "";
            }
        }
    }
}
