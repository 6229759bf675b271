using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Cyletix.Core
{
    /// <summary>
    /// DataContract JSON read / write helpers. Output is indented JSON written by
    /// DataContractJsonSerializer; a leading BOM is tolerated on read.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Serializes with the declared type T, not the runtime type, so a derived object is
        /// written as T unless T lists it as a known type.
        /// </summary>
        public static string Write<T>(T obj)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                // The writer is created with ownsStream false and indent true; it must be flushed
                // and disposed before ms.ToArray() or the tail of the JSON would be missing.
                using (var w = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false, true, "  "))
                {
                    ser.WriteObject(w, obj);
                    w.Flush();
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Read<T>(string json) where T : class
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            // Only a leading U+FEFF is removed, so a file saved by an editor that adds a BOM still
            // parses; a BOM elsewhere is left for the serializer to reject.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json.TrimStart('\uFEFF'))))
                return ser.ReadObject(ms) as T;
        }

        /// <summary>
        /// Load a config file, falling back to a brand new instance so a damaged file can
        /// never take the UI down.
        ///
        /// <paramref name="note"/> is left empty when the file read cleanly or simply isn't
        /// there yet. When it can't be read, a copy of what was there is kept as
        /// <c>path + ".broken"</c> so nothing is thrown away on a guess, and the note says
        /// whether that copy exists.
        /// </summary>
        public static T Load<T>(string path, out string note) where T : class, new()
        {
            note = "";
            try
            {
                if (!File.Exists(path)) return new T();
                var read = Read<T>(File.ReadAllText(path, Encoding.UTF8));
                // A file holding just "null" reads as null and is turned into a fresh default
                // rather than handed back.
                return read ?? new T();
            }
            catch (Exception ex)
            {
                // The backup is best effort: if the copy fails too, the note says no copy was kept.
                string kept;
                try { File.Copy(path, path + ".broken", true); kept = "A copy was kept as " + Path.GetFileName(path) + ".broken."; }
                catch (Exception cx) { kept = "No copy could be kept (" + cx.Message + ")."; }
                note = "Your saved data could not be read (" + ex.Message + "). " + kept;
                return new T();
            }
        }

        /// <summary>
        /// Write <paramref name="obj"/> to <paramref name="path"/>: the directory is created
        /// if it's missing, the JSON is written to a staging file as UTF-8 without a BOM, and
        /// if the file already exists the replacement is made with File.Replace rather than
        /// overwriting in place, so an interrupted save can't leave a half-written file.
        /// </summary>
        public static void Save<T>(string path, T obj)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // Always goes to the same .tmp name, so two saves of one path at once would share the
            // staging file.
            File.WriteAllText(tmp, Write(obj), new UTF8Encoding(false));
            // File.Replace swaps the staging file in and deletes it; with no existing target it
            // would throw, so the first save uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
