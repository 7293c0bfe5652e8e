/*
 * Loads a Serie from an XML file with XmlSerializer and keeps it in the public serie field,
 * reporting the outcome as 0 or -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

using Accord.Math;
using Spectra_Viewer;
using static Spectra_Viewer.MainWindow;



#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
#pragma warning disable CS0168 // Variable is declared but never used
#pragma warning disable CS0219 // Variable is assigned but its value is never used
namespace Spectra_Viewer.Views
{
    public class Alligator2
    {

        /// <summary>
        /// Replaced on each readspectra call; after a failed deserialization it becomes null rather
        /// than keeping the earlier series.
        /// </summary>
        public Serie serie = new Serie();

        public Alligator2()
        {
        }

        public Int32 readspectra (string filename)
        {
            if (!File.Exists(filename)) { return -1; }
            try
            {
                serie = (Serie)DeSerializeObject(filename, new Serie());

            }
            catch (Exception exception)
            {
                MessageBox.Show($"{exception.Message}\n{exception.StackTrace}");
            }
            // DeSerializeObject returns null on any open or parse error, so a file that exists but
            // cannot be read also gives -1.
            if (serie == null) { return -1; }
            return 0;
        }
        public static object DeSerializeObject(string filename, object obj)
        {
            try
            {
                // The serializer type comes from the runtime type of obj, so the passed instance
                // only selects the type and its contents are discarded.
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                using FileStream reader = new FileStream(filename, FileMode.Open, FileAccess.Read);
                obj = serializer.Deserialize(reader);
                reader.Close();
                return obj;

            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
