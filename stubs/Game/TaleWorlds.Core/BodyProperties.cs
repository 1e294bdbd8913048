// Stand-in for the game's API: the look of a character's body (its fixed part and its age, weight
// and build), written as one XML element.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace TaleWorlds.Core
{
    public struct DynamicBodyProperties
    {
        public DynamicBodyProperties(float age, float weight, float build)
        {
            Age = age;
            Weight = weight;
            Build = build;
        }

        public float Age;
        public float Weight;
        public float Build;
    }

    /// <summary>The fixed part of a look, carried as it was given.</summary>
    public struct StaticBodyProperties
    {
        public StaticBodyProperties(string key)
        {
            Key = key ?? "";
        }

        public string Key { get; }
    }

    public struct BodyProperties
    {
        public BodyProperties(DynamicBodyProperties dynamicBodyProperties, StaticBodyProperties staticBodyProperties)
        {
            DynamicProperties = dynamicBodyProperties;
            StaticProperties = staticBodyProperties;
        }

        public DynamicBodyProperties DynamicProperties { get; }
        public StaticBodyProperties StaticProperties { get; }
        public float Age => DynamicProperties.Age;

        public override string ToString()
        {
            return new XElement("BodyProperties",
                new XAttribute("age", Format(DynamicProperties.Age)),
                new XAttribute("weight", Format(DynamicProperties.Weight)),
                new XAttribute("build", Format(DynamicProperties.Build)),
                new XAttribute("key", StaticProperties.Key ?? "")).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Reads what ToString wrote.</summary>
        public static bool FromString(string keyValue, out BodyProperties bodyProperties)
        {
            bodyProperties = default;
            try
            {
                XElement element = XElement.Parse(keyValue ?? "");
                if (element.Name != "BodyProperties"
                    || !TryRead(element, "age", out float age)
                    || !TryRead(element, "weight", out float weight)
                    || !TryRead(element, "build", out float build))
                {
                    return false;
                }
                bodyProperties = new BodyProperties(
                    new DynamicBodyProperties(age, weight, build),
                    new StaticBodyProperties((string)element.Attribute("key")));
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        private static string Format(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        private static bool TryRead(XElement element, string name, out float value)
        {
            return float.TryParse((string)element.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    public static class FaceGen
    {
        /// <summary>The same body at another age.</summary>
        public static BodyProperties GetBodyPropertiesWithAge(ref BodyProperties originalBodyProperties, float age)
        {
            DynamicBodyProperties dynamicProperties = originalBodyProperties.DynamicProperties;
            dynamicProperties.Age = age;
            return new BodyProperties(dynamicProperties, originalBodyProperties.StaticProperties);
        }
    }
}
