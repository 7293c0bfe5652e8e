/*
 * Loads a Serie from an XML file with XmlSerializer and keeps it in the public serie field.
 * readspectra returns -1 for a missing file or a failed load and 0 otherwise. DeSerializeObject
 * turns any open or parse exception into null, which readspectra then treats as failure.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;

namespace Viewer
{
    //==========================================================================
    public class Alligator2 
    {
        public Serie serie;

        //----------------------------------------
        public Alligator2()
        {
            serie = new Serie();
        }

        //----------------------------------------
        public int readspectra(string filename)
        {
            if (!File.Exists(filename))
            {
                return -1;
            }

            try
            {
                // The field is replaced even when loading fails, so after a bad file serie is null
                // rather than the earlier series.
                serie = (Serie)DeSerializeObject(filename, new Serie());
            }
            catch (Exception ecx)
            {
                MessageBox.Show(ecx.Message +"\n"+ ecx.StackTrace);
            }

            if (serie == null) return -1;

            return 0;
        }

        //----------------------------------------
        public static object DeSerializeObject(string filename, object obj)
        {
            
                try
                {
                    // obj only supplies the type to deserialize; its contents are replaced by the
                    // result.
                    var ser = new XmlSerializer(obj.GetType());
                    using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read);

                    obj = ser.Deserialize(stream);
                    stream.Close();
                    
                    return obj;
                }
                catch (Exception)
                {
                    return null;
                }
        }
    }
}
