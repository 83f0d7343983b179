/*
 * Reads another mod's config.json straight from that mod's folder, so its settings can be fed to
 * Content Patcher tokens. Both methods return null when the mod is not loaded or the file is
 * missing. Any other exception, such as malformed JSON, reaches the caller. The file is read again
 * on every call.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;

namespace UpgradedKegs
{
    public static class ModHelperExtensions
    {
        public static JObject ReadContentPackConfigMSJ(IModHelper helper)
        {
            IModInfo? pack = helper.ModRegistry.Get("NCarigon.MoreSensibleJuicesCP");

            if (pack == null)
                return null!;

            // The folder path is read through reflection, because IModInfo does not expose
            // DirectoryPath directly.
            string packDirectoryPath = (string)pack.GetType().GetProperty("DirectoryPath")!.GetValue(pack)!;

            try
            {
                return JObject.Parse(File.ReadAllText(Path.Combine(packDirectoryPath, "config.json")));
            }
            catch (FileNotFoundException)
            {
                return null!;
            }
        }

        public static JObject ReadContentPackConfigCAM(IModHelper helper) 
        {
            IModInfo? pack = helper.ModRegistry.Get("Cornucopia.ArtisanMachines");

            if (pack == null)
                return null!;

            // This uses the same reflection lookup as above. If the runtime object has no
            // DirectoryPath property, this line throws.
            string packDirectoryPath = (string)pack.GetType().GetProperty("DirectoryPath")!.GetValue(pack)!;

            try
            {
                return JObject.Parse(File.ReadAllText(Path.Combine(packDirectoryPath, "config.json")));
            }
            catch (FileNotFoundException)
            {
                return null!;
            }
        }
    }
}
