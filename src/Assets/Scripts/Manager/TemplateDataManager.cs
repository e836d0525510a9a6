using NeonPlay.DataManagement;
using NeonPlay.Localisation;

/// @file Contains main data manager for the Template

namespace Template
{
    /// <summary>
    /// Data manager for the template project. Implement this class to load/save data which can be manged through sheets.s
    /// </summary>
    public sealed class TemplateDataManager : BaseDataManager, ILocalisationConverter
    {
        /// <summary>
        /// Get the language code to be used.
        /// </summary>
        /// <value>The language code.</value>
        public string LanguageCode
        {
            get
            {
                // The language code is always "en-GB".
                return "en-GB";
            }
        }

        public string ConvertLocalisationText(string key)
        {
            // The key is returned unchanged, so no text is translated.
            return key;
        }
    }
}
