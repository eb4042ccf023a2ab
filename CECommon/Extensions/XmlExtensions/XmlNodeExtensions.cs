using System.Xml;

namespace CECommon.Extensions.XmlExtensions
{
    public static class XmlNodeExtensions
    {
        /// <summary>
        /// The first child element of <paramref name="node"/> named <paramref name="name"/>, or null
        /// (also when the node itself is null).
        /// </summary>
        public static XmlElement ChildElement(this XmlNode node, string name)
        {
            if (node == null)
            {
                return null;
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement element && element.Name == name)
                {
                    return element;
                }
            }
            return null;
        }
    }
}
