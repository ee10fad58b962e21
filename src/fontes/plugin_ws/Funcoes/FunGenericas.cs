/*
 * Two small XML helpers: one parses a string into a DOM, the other reads a per-prestador setting
 * from configurador.xml in the application base directory, matching a prestador element by its
 * cnpj attribute and returning the text of the named child element.
 */
using System;
using System.IO;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static XmlDocument CriaXmlDocument(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configurador.xml"));
            foreach (XmlElement prestador in doc.GetElementsByTagName("prestador"))
            {
                // The first prestador with that cnpj and that child wins; if none matches, the
                // caller gets an empty string.
                if (prestador.GetAttribute("cnpj") == cnpj && prestador[nome] != null)
                {
                    return prestador[nome].InnerText;
                }
            }
            return "";
        }
    }
}
