/*
 * Saves a model's device-bound settings as report-style text and reads such a file back in the
 * form ParseDeviceReport takes.
 */
using CytaRix.Devices;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CytaRix.Apps.Y86Setup.Helpers
{
    internal static class ConfigRepository
    {
        public static async Task<bool> SaveConfigAsync(Y86000Model deviceModel, string configFilepath)
        {
            // Reflection keeps properties whose types implement IDeviceSetting and whose setting
            // is device bound; each becomes a "SETnn value" line ended by a carriage return.
            var properties = typeof(Y86000Model).GetProperties().Where(w => w.PropertyType.GetInterfaces().Contains(typeof(IDeviceSetting)) && ((IDeviceSetting)w.GetValue(deviceModel)).DeviceBound).ToList();
            string c = "";
            foreach (var property in properties)
            {
                var setting = (IDeviceSetting)property.GetValue(deviceModel);
                c += setting.SetCmd + " " + setting.DeviceValue + "\r";
            }
            await System.IO.File.WriteAllTextAsync(configFilepath, c);
            return true;
        }

        public static async Task<string> LoadConfigAsync(string configFilepath)
        {
            // ReadAllLines breaks on \r, \n or \r\n alike, so rejoining with \r restores report
            // line endings whatever the file used.
            var lns = await File.ReadAllLinesAsync(configFilepath);

            // reconstruct the \r newlines. 
            string content = String.Empty;
            foreach (var line in lns)
            {
                content += line + "\r";
            }
            return content;
        }
    }
}
