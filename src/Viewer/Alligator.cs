/*
 * Loads a Serie from an XML file into the serie field: readspectra checks the file exists, then
 * calls DeSerializeObject. It returns 0 on success and -1 otherwise.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Windows;

namespace Viewer
{
    public class Alligator
    {
        public Serie serie = new Serie();

        public Alligator()
        {
        }

        public int readspectra(string filename)
        {
            if (!File.Exists(filename))
                return -1;

            try
            {
                // A failed read assigns null here, so any earlier serie is replaced.
                serie = (Serie)DeSerializeObject(filename, new Serie());
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }

            if (serie == null)
                return -1;
            else

                return 0;
        }

        /// <summary>
        /// obj is used only for its runtime type; any exception becomes a null return instead of
        /// being thrown.
        /// </summary>
        public static Object DeSerializeObject(String filename, Object obj)
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(obj.GetType());
                // The reader ignores DTDs and resolves no external references.
                using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read))
                using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    obj = xs.Deserialize(reader);
                }
                return obj;
            }
            catch (System.Exception e)
            {
                return null;
            }
        }
    }
}
