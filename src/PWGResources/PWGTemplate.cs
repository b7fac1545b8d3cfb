using System.Collections.Generic;
using System.Globalization;

namespace PWGTEMPLATE
{
    /// <summary>
    /// A vehicle brand of a template of version 1.00
    /// </summary>
    public struct s_TEMPLATE_VEHICLE
    {
        public string Brand;
    }

    /// <summary>
    /// A language of a template
    /// </summary>
    public struct s_TEMPLATE_LANGUAGE
    {
        public string ID;
        public string FileName;
        public string DlfileName;
        public bool Startup;
    }

    /// <summary>
    /// A device template
    /// </summary>
    public struct s_TEMPLATE
    {
        public string Version;
        public List<s_TEMPLATE_VEHICLE> VehicleList;
        public string VehiclesFileName;
        public string VehicleGroup;
        public string GraphicsFileName;
        public List<s_TEMPLATE_LANGUAGE> LanguageList;
        public string Brightness;
        public byte ManageEcu;
        public byte ManageType;
        public string DeviceName;
    }

    /// <summary>
    /// Device templates
    /// </summary>
    public class PWGTemplate
    {
        /// <summary>
        /// Name of the language files on the device
        /// </summary>
        public string DefaultLanguageFileName = "Language";

        /// <summary>
        /// The short language code the device uses in file names
        /// </summary>
        /// <param name="LanguageID">The culture name of the language, such as it-IT</param>
        public string GetDefaultExtension(string LanguageID)
        {
            return new CultureInfo(LanguageID).ThreeLetterWindowsLanguageName;
        }

        /// <summary>
        /// The language's name as the device shows it
        /// </summary>
        /// <param name="LanguageID">The culture name of the language, such as it-IT</param>
        public string GetDeviceDesc(string LanguageID)
        {
            return new CultureInfo(LanguageID).NativeName;
        }
    }
}
