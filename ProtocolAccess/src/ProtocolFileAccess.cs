using System;
using System.Xml;
using CommonLibrary;
using System.IO;
using System.Xml.XPath;

namespace ProtocolAccess
{
    /// <summary>
    /// Static helpers that load protocol XML and run XPath queries with the "on" prefix bound to
    /// the "Valvatro" namespace URI.
    /// </summary>
    public class ProtocolFileAccess
    {
        /// <summary>
        /// read xml file format string
        /// </summary>
        /// <param name="plateDefinitionFilePath"></param>
        /// <param name="readFilePath"></param> 
        /// <returns> </returns>
        public static XmlDocument ReadPlateDefinitionDocument(string plateDefinitionFilePath, string readFilePath)
        {
            try
            {
                if (!File.Exists(plateDefinitionFilePath))
                {
                    throw new FileNotFoundException(string.Format("{0} file you're trying to open does not exist.", plateDefinitionFilePath));
                }

                // The plate definition file is treated as an archive; readFilePath names the entry
                // inside it, not a file on disk.
                ZipHelper zipHelper = new ZipHelper(plateDefinitionFilePath);
                string fileContent = zipHelper.GetTextFile(readFilePath);
                XmlDocument xmlDocument= new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities
                // referenced by the archive entry.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(fileContent);

                return xmlDocument;
            }
            catch (Exception exp)
            {
                throw;
            }
        }

       /// <summary>
       /// read valvatro xml file
       /// </summary>
       /// <param name="ReadFilePath">read file path</param>
       /// <param name="XElementPath">read xml file Root node</param>
       /// <returns>return xmlnode</returns>
        public static XmlNode ReadXMLFile(string ReadFilePath, string XElementPath)
        {
            XmlNode readXMLNode = null;

            // A missing file yields null rather than an exception, so callers must null-check.
            if (File.Exists(ReadFilePath))
            {
                XmlDocument XMLDoc = new XmlDocument();
                XMLDoc.XmlResolver = null;
                XMLDoc.Load(ReadFilePath);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(XMLDoc.NameTable);
                nsmgr.AddNamespace("on", "Valvatro");
                nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                nsmgr.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

                // The path is evaluated once from the document; null is returned when nothing
                // matches.
                readXMLNode = GetSingleNode(XMLDoc, XElementPath, XMLDoc.NameTable);
            }
            return readXMLNode;
        }

        /// <summary>
        /// read valvatro xml file
        /// </summary>
        /// <param name="ReadFilePath">read file path</param>
        /// <param name="XElementPath">read xml file Root node</param>
        /// <returns>return xmlnodeList</returns>
        public static XmlNodeList ReadXMLFileForMultiple(string ReadFilePath, string XElementPath)
        {
            XmlNodeList readXMLNode = null;

            if (File.Exists(ReadFilePath))
            {
                XmlDocument XMLDoc = new XmlDocument();
                XMLDoc.XmlResolver = null;
                XMLDoc.Load(ReadFilePath);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(XMLDoc.NameTable);
                nsmgr.AddNamespace("on", "Valvatro");
                nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                nsmgr.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");
                
                // Returns an empty list, not null, when the file exists but nothing matches the
                // path.
                readXMLNode = GetMultipleListNodes(XMLDoc, XElementPath, XMLDoc.NameTable);
            }
            return readXMLNode;
        }

        /// <summary>
        /// Paths must use the "on" prefix for Valvatro elements, since unprefixed XPath names only
        /// match elements in no namespace. The name table should come from the queried document.
        /// </summary>
        public static XmlNode GetSingleNode(XmlNode sourceNode, string xPath, XmlNameTable ManagerName)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(ManagerName);
            namespaceManager.AddNamespace("on", "Valvatro");
            namespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            namespaceManager.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

            XmlNode singleXMLNode = sourceNode.SelectSingleNode(xPath, namespaceManager);

            return singleXMLNode;
        }

        public static XmlNodeList GetMultipleListNodes(XmlNode sourceNode, string xPath, XmlNameTable ManagerName)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(ManagerName);
            namespaceManager.AddNamespace("on", "Valvatro");
            namespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            namespaceManager.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

            XmlNodeList multiXMLNode = sourceNode.SelectNodes(xPath, namespaceManager);

            return multiXMLNode;
        }

        /// <summary>
        /// Returns null when the file is missing; otherwise the name table of a freshly loaded
        /// document, which matches other documents' nodes only by string value.
        /// </summary>
        public static XmlNameTable getNamespaceTable(string readFilePath)
        {
            XmlNameTable returnObj = null;
            if (File.Exists(readFilePath))
            {
                XmlDocument readDoc = new XmlDocument();
                readDoc.XmlResolver = null;
                readDoc.Load(readFilePath);
                returnObj = readDoc.NameTable;
            }
            return returnObj;
        }
    }
}
