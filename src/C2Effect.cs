/*
 * Models an effect description read from XML with a root element named c2effect, whose child
 * elements fill the public string fields and whose parameters element holds param entries. Fields
 * absent from the XML keep their initial values: category 'other', box extents '0' and 'false' for
 * the boolean-like fields. Read deserializes one file, and the helpers derive lower-case or
 * normalized identifiers from names.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace C2C3AddonConverter
{
    [XmlRoot(ElementName = "c2effect")]
    public class C2Effect
    {
        public string id = "";
        public string name = "";
        public string category = "other";
        public string description = "";
        public string author = "";
        [XmlElement(ElementName = "extend-box-horizontal")]
        public string extendboxhorizontal = "0";
        [XmlElement(ElementName = "extend-box-vertical")]
        public string extendboxvertical = "0";
        [XmlElement(ElementName = "blends-background")]
        public string blendsbackground = false.ToString().ToLower();
        [XmlElement(ElementName = "cross-sampling")]
        public string crosssampling = false.ToString().ToLower();
        [XmlElement(ElementName = "preserves-opaqueness")]
        public string preservesopaqueness = false.ToString().ToLower();
        public string animated = false.ToString().ToLower();

        /// <summary>
        /// Each param child of the parameters element is read as one C2EffectParam.
        /// </summary>
        [XmlArrayItem("param", typeof(C2EffectParam), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false) ]
        public C2EffectParam[] parameters;

        public static C2Effect Read(FileInfo fi)
        {
            C2Effect C2Effect = null;

            using (XmlTextReader reader = new XmlTextReader(fi.FullName))
            {
                // A null XmlResolver keeps the reader from fetching external resources referenced
                // by the document.
                reader.XmlResolver = null;
                XmlSerializer deserializer = new XmlSerializer(typeof(C2Effect), new Type[] { typeof(C2EffectParam) });
                C2Effect = deserializer.Deserialize(reader) as C2Effect;
            }

            return C2Effect;
        }

        public string GetID()
        {
            return id.ToLower();
        }

        public string GetName()
        {
            return name.ToLower();
        }
    }

    public class C2EffectParam
    {
        public string name;
        public string description;
        public string type;
        public string initial;
        public string uniform;

        /// <summary>
        /// Both IDs come from the same normalization of name, so they are always equal.
        /// </summary>
        public string GetPropertyID()
        {
            return NormalizeID(name);
        }

        public string GetC2ID()
        {
            return NormalizeID(name);
        }

        /// <summary>
        /// Keeps letters and digits, turns each space into a hyphen and drops every other
        /// character, then lower-cases and strips hyphens from both ends. Example: 'Blur Radius
        /// (px) ' becomes 'blur-radius-px'. Runs of inner spaces stay as runs of hyphens. The input
        /// must not be null, since its Length is read.
        /// </summary>
        internal static string NormalizeID(string input)
        {
            string output = "";

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                if (Char.IsLetterOrDigit(c))
                {
                    output += c;
                }
                else if (c == ' ')
                {
                    output += "-";
                }
            }

            output = output.ToLower().Trim(new char[] { '-'});

            return output;
        }
    }
}
