/*
 * Builds the XML document the monitor reads: a prtg root with an error flag when set, then one
 * result element per channel in list order, then the text. Properties are only read in ToString,
 * so results may be added or changed until then. A Result writes limit elements only with
 * LimitMode on, and marks a float only in Float mode.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Lordalix.Xml
{
    /// <summary>
    /// Written into the unit element by its name, such as BytesDisk.
    /// </summary>
    public enum UnitType
    {
        Custom,
        BytesDisk,
        TimeSeconds,
        Count,
        Percent
    }

    public enum DecimalModeType
    {
        Integer,
        Float
    }

    // One channel of the monitor's result.
    public class Result
    {
        public string Channel { get; }
        public double Value { get; }
        public UnitType Unit { get; set; }
        public DecimalModeType DecimalMode { get; set; }
        /// <summary>
        /// With LimitMode off, any limits set below are not written.
        /// </summary>
        public bool LimitMode { get; set; }
        public int? LimitMaxWarning { get; set; }
        public int? LimitMaxError { get; set; }
        public string ValueLookup { get; set; }

        public Result(string channel, double value)
        {
            Channel = channel;
            Value = value;
        }

        public XElement ToXml()
        {
            // An element whose content is null is left out.
            bool isFloat = DecimalMode == DecimalModeType.Float;
            // In Integer mode the cast to long drops the fraction, so 74.9 gives 74 and -0.5 gives
            // 0. In Float mode 74.9 stays 74.9, written with a dot in any culture.
            return new XElement("result",
                new XElement("channel", Channel),
                new XElement("value", isFloat ? Value.ToString(CultureInfo.InvariantCulture) : ((long)Value).ToString(CultureInfo.InvariantCulture)),
                new XElement("unit", Unit),
                isFloat ? new XElement("float", 1) : null,
                LimitMode ? new XElement("LimitMode", 1) : null,
                LimitMode && LimitMaxWarning.HasValue ? new XElement("LimitMaxWarning", LimitMaxWarning) : null,
                LimitMode && LimitMaxError.HasValue ? new XElement("LimitMaxError", LimitMaxError) : null,
                ValueLookup != null ? new XElement("ValueLookup", ValueLookup) : null);
        }
    }

    // The document that the monitor reads from standard output: channels and a text, or an error.
    public class Prtg
    {
        public string Text { get; set; }
        public bool Error { get; }
        public List<Result> Results { get; } = new List<Result>();

        public Prtg(string text, bool error = false)
        {
            Text = text;
            Error = error;
        }

        public override string ToString()
        {
            // A null Text still writes an empty text element.
            XElement prtg = new XElement("prtg", Error ? new XElement("error", 1) : null, Results.Select(r => r.ToXml()), new XElement("text", Text));
            // XElement.ToString leaves out the XML declaration, so it is put in front by hand.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + System.Environment.NewLine + prtg;
        }
    }
}
