// Stand-in for the game's API: the look of a character's body, written as one XML element.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace TaleWorlds.Core
{
    public struct BodyProperties
    {
        public BodyProperties(float age, string key)
        {
            Age = age;
            Key = key ?? "";
        }

        public float Age { get; }

        /// <summary>The rest of the look, carried as it was given.</summary>
        public string Key { get; }

        public override string ToString()
        {
            return new XElement("BodyProperties",
                new XAttribute("age", Age.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("key", Key ?? "")).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Reads what ToString wrote.</summary>
        public static bool FromString(string keyValue, out BodyProperties bodyProperties)
        {
            bodyProperties = default;
            try
            {
                XElement element = XElement.Parse(keyValue ?? "");
                if (element.Name != "BodyProperties"
                    || !float.TryParse((string)element.Attribute("age"), NumberStyles.Float, CultureInfo.InvariantCulture, out float age))
                {
                    return false;
                }
                bodyProperties = new BodyProperties(age, (string)element.Attribute("key"));
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }

    public static class FaceGen
    {
        /// <summary>The same body at another age.</summary>
        public static BodyProperties GetBodyPropertiesWithAge(ref BodyProperties originalBodyProperties, float age)
        {
            return new BodyProperties(age, originalBodyProperties.Key);
        }
    }
}
