// Replacement for NetApp's ONTAPI client library, which no registry serves: an ONTAPI element,
// built for a request or read from an answer by the local names of its children.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NetApp.Manage
{
    public class NaElement
    {
        public static readonly XNamespace Namespace = "http://www.netapp.com/filer/admin";

        internal XElement Element { get; }

        public NaElement(string name) : this(new XElement(Namespace + name))
        {
        }

        internal NaElement(XElement element)
        {
            Element = element;
        }

        public string Name
        {
            get { return Element.Name.LocalName; }
        }

        public NaElement AddChild(string name, string content)
        {
            Element.Add(new XElement(Namespace + name, content));
            return this;
        }

        public NaElement AddChild(NaElement child)
        {
            Element.Add(child.Element);
            return this;
        }

        // The path is a list of child names separated by '/'.
        public List<NaElement> GetChildren(string path)
        {
            IEnumerable<XElement> found = new[] { Element };
            foreach (string name in path.Split('/'))
            {
                found = found.Elements().Where(e => e.Name.LocalName == name);
            }
            return found.Select(e => new NaElement(e)).ToList();
        }

        public NaElement GetChild(string path)
        {
            return GetChildren(path).FirstOrDefault();
        }

        public string GetChildContent(string path)
        {
            return GetChild(path)?.Element.Value;
        }
    }
}
