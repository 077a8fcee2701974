using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace iPrntRenderer
{
    /// <summary>
    /// The formats the renderer accepts: for each application, the comma-separated extensions it converts,
    /// as in the configuration keys of the same names (null when the application is not used).
    /// </summary>
    [DataContract(Name = "RendererFormats")]
    public class RendererFormats
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(RendererFormats));
        private static readonly string[] formatKeys = { "Word", "Excel", "Powerpoint", "Adobe", "inBuiltPDFRenderer", "xps" };

        [DataMember(EmitDefaultValue = false)]
        public string Word { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Excel { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Powerpoint { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Adobe { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string inBuiltPDFRenderer { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string xps { get; set; }

        // The configuration lines that are not formats; Update writes them back unchanged.
        private List<string> configurationLines;

        private string[] Values()
        {
            return new string[] { Word, Excel, Powerpoint, Adobe, inBuiltPDFRenderer, xps };
        }

        /// <summary>
        /// The formats as the configuration holds them now.
        /// </summary>
        public RendererFormats GetDetails()
        {
            ConfigProperties config = ConfigProperties.Instance;
            RendererFormats formats = new RendererFormats();
            formats.Word = config.getPropertyValue("Word");
            formats.Excel = config.getPropertyValue("Excel");
            formats.Powerpoint = config.getPropertyValue("Powerpoint");
            formats.Adobe = config.getPropertyValue("Adobe");
            formats.inBuiltPDFRenderer = config.getPropertyValue("inBuiltPDFRenderer");
            formats.xps = config.getPropertyValue("xps");
            return formats;
        }

        /// <summary>
        /// Reads the rest of the configuration file, which Update keeps beside the new formats.
        /// </summary>
        public void PopulateConfigurationDetails()
        {
            configurationLines = new List<string>();
            if (!File.Exists(Global.appConfigFile))
                return;
            foreach (string line in File.ReadAllLines(Global.appConfigFile))
            {
                int index = line.IndexOf('=');
                string key = index > 0 ? line.Substring(0, index).Trim() : null;
                if (line.TrimStart().StartsWith("#") || Array.IndexOf(formatKeys, key) < 0)
                    configurationLines.Add(line);
            }
        }

        /// <summary>
        /// Drops the formats whose application is not installed on this machine.
        /// </summary>
        public void checkInstalledApplications()
        {
            if (!MSWord.isAppValid()) Word = null;
            if (!MSExcel.isAppValid()) Excel = null;
            if (!MSPowerPoint.isAppValid()) Powerpoint = null;
            if (!AdobeAcrobat.isAppValid()) Adobe = null;
            if (!PDFRenderApp.isAppValid()) inBuiltPDFRenderer = null;
        }

        /// <summary>
        /// Writes the formats into the configuration file and loads it again.
        /// </summary>
        public int Update()
        {
            try
            {
                if (configurationLines == null)
                    PopulateConfigurationDetails();
                List<string> lines = new List<string>(configurationLines);
                string[] values = Values();
                for (int i = 0; i < formatKeys.Length; i++)
                {
                    if (!String.IsNullOrEmpty(values[i]))
                        lines.Add(formatKeys[i] + "=" + values[i]);
                }
                File.WriteAllLines(Global.appConfigFile, lines);
                ConfigProperties.Instance.load(Global.appConfigFile);
                return 0;
            }
            catch (Exception e)
            {
                log.Error("RendererFormats.Update: failed to write the formats to the configuration file.");
                MyException.DumpException(e);
                return Global.GlobalErrors.RENDERER_SET_FORMATS_CONFIGURATION_FAILURE;
            }
        }

        public override bool Equals(object obj)
        {
            RendererFormats other = obj as RendererFormats;
            if (other == null)
                return false;
            string[] mine = Values();
            string[] theirs = other.Values();
            for (int i = 0; i < mine.Length; i++)
            {
                if (String.IsNullOrEmpty(mine[i]) != String.IsNullOrEmpty(theirs[i]) || (!String.IsNullOrEmpty(mine[i]) && mine[i] != theirs[i]))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return String.Join(";", Values()).GetHashCode();
        }
    }
}
