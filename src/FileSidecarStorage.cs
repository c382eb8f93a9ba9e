/*
 * Implements sidecar storage by passing each call straight to the System.IO File and Directory
 * static methods, with no checks or catching, so failures such as a missing file surface as those
 * methods' exceptions.
 */
using System.IO;

namespace OpenWaters
{
    internal sealed class FileSidecarStorage : ISidecarStorage
    {
        public bool Exists(string path) { return File.Exists(path); }
        public string Read(string path) { return File.ReadAllText(path); }
        public void Write(string path, string text) { File.WriteAllText(path, text); }
        public void Delete(string path) { File.Delete(path); }
        public void Move(string source, string destination) { File.Move(source, destination); }
        public string[] GetDirectories(string path) { return Directory.GetDirectories(path); }
    }
}
