/*
 * Parses an XML string, keeps the root element's namespace, and resolves paths split on '/' or '\'
 * by stepping from the document node through child elements in that namespace. The public getters
 * return attribute text, element text, the number of children with a given name, or text below the
 * index-th such child. A step that finds nothing gives null from the text getters and -1 from the
 * count.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ProtocolAccess
{
    /// <summary>
    /// This Class for valvatro h file
    /// </summary>
    public class XMLHelper
    {
        /// <summary>
        /// Paths start at the document node, not at the root element, so the first path segment
        /// must be the root element's own name.
        /// </summary>
        XDocument mDoc;
        XNamespace mNS;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="docStr">docStr</param>
        public XMLHelper(string docStr)
        {
            mDoc = XDocument.Parse(docStr);
            // Every path segment and element name is qualified with this namespace, so elements in
            // any other namespace are never matched. For example, with a root named
            // {Valvatro}Protocol, the path "Protocol/Plate" looks up {Valvatro}Protocol and then
            // {Valvatro}Plate.
            mNS = mDoc.Root.Name.Namespace;
        }

        /// <summary>
        /// Get attribute according to the path and attribute name
        /// </summary>
        /// <param name="path">Path</param>
        /// <param name="attributeName">attribute name</param>
        /// <returns>Get attribute</returns>
        public string getAttribute(string path, string attributeName)
        {
            string returnValue = null;
            XElement node = getElement(path);
            if (node != null)
            {
                XAttribute att = node.Attribute(attributeName);
                if (att != null && att.Value != null)
                {
                    returnValue = att.Value.ToString();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Get value by path
        /// </summary>
        /// <param name="path">path</param>
        /// <returns>the value</returns>
        public string getValue(string path)
        {
            string returnValue = null;
            XElement node = getElement(path);
            if (node != null)
            {
                if (node.Value != null)
                {
                    returnValue = node.Value.ToString();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Get Element count
        /// </summary>
        /// <param name="path">path</param>
        /// <param name="elementName">Element Name</param>
        /// <returns>int value</returns>
        public int getElementCount(string path, string elementName)
        {
            // The -1 tells a missing parent apart from a parent that has zero matching children,
            // which returns 0.
            int returnValue = -1;
            XElement node = getElement(path);
            if (node != null)
            {
                IEnumerable<XElement> elements = node.Elements(mNS + elementName);
                returnValue = 0;
                foreach (var ele in elements)
                {
                    returnValue++;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Get value according to the path
        /// </summary>
        /// <param name="path">path</param>
        /// <param name="elementName">Element name</param>
        /// <param name="index">Index</param>
        /// <param name="subPath">sub path</param>
        /// <returns></returns>
        public string getValue(string path, string elementName, int index, string subPath)
        {
            string returnValue = null;
            // The index is zero-based and counts only the children of path that are named
            // elementName.
            XElement child = getElement(path, elementName, index);
            if (child != null)
            {
                // subPath is resolved relative to the chosen child, not from the document node.
                returnValue = getValue(child, subPath);
            }

            return returnValue;
        }

        private XElement getElement(string path)
        {
            return getElement(mDoc, path);
        }
        private XElement getElement(XContainer fromElement, string path)
        {
            XElement returnElement = null;
            // Both separators are accepted, so "A/B" and "A\B" resolve to the same element. Every
            // piece of the split becomes an element name, so the path should not begin, end or
            // repeat a separator.
            char[] sep = new char[2] { '/', '\\' };
            string[] paths = path.Split(sep);
            if (fromElement != null)
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    // Element gives only the first child with that name, so when names repeat at a
                    // step, only the first branch is followed.
                    fromElement = fromElement.Element(mNS + paths[i]);
                    if (fromElement == null)
                    {
                        break;
                    }
                    // The result is set only when every segment has matched; a break on an earlier
                    // step leaves it null.
                    if (i == paths.Length - 1)
                    {
                        returnElement = fromElement as XElement;
                    }
                }
            }

            return returnElement;
        }
        private string getValue(XElement root, string path)
        {
            string returnValue = null;
            XElement node = getElement(root, path);
            if (node != null)
            {
                if (node.Value != null)
                {
                    returnValue = node.Value.ToString();
                }
            }

            return returnValue;
        }
        private XElement getElement(string path, string elementName, int index)
        {
            XElement returnValue = null;
            XElement parent = getElement(path);
            if (parent != null)
            {
                IEnumerable<XElement> elements = parent.Elements(mNS + elementName);
                foreach (XElement child in elements)
                {
                    // The index counts down once per child. For example, index 2 returns the third
                    // child. A negative index, or one at or past the child count, never reaches
                    // zero and gives null.
                    if (index == 0)
                    {
                        returnValue = child;
                        break;
                    }
                    index--;
                }
            }

            return returnValue;
        }
    }
}
