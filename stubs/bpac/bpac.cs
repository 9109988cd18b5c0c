// Stand-in for Brother's b-PAC COM component (namespace bpac), with the members PrintLabels calls.
// A template (.lbx) here is a text file with one object name a line. PrintOut writes the printed label
// (printer, template, copies, then each object's name and text) to a new file in the folder named by
// the BPAC_LABEL_DIR environment variable (the current folder when unset), one file per label.
using System.IO;

namespace bpac
{
    public enum PrintOptionConstants
    {
        bpoDefault = 0,
    }

    public class Object
    {
        public string Name { get; internal set; }
        public string Text { get; set; } = "";
    }

    public class Document
    {
        private static int printed;
        private string template, printer, docName;
        private List<Object> objects;

        public bool Open(string filePath)
        {
            if (!File.Exists(filePath))
                return false;
            template = filePath;
            objects = File.ReadAllLines(filePath).Select(l => l.Trim()).Where(l => l.Length > 0)
                .Select(l => new Object { Name = l }).ToList();
            return true;
        }

        public bool SetPrinter(string printerName, bool fitPage)
        {
            printer = printerName;
            return true;
        }

        public Object GetObject(string name) => objects?.FirstOrDefault(o => o.Name == name);

        public bool StartPrint(string docName, PrintOptionConstants option)
        {
            this.docName = docName;
            return objects != null;
        }

        public bool PrintOut(int copyCount, PrintOptionConstants option)
        {
            if (docName == null)
                return false;
            string dir = Environment.GetEnvironmentVariable("BPAC_LABEL_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(dir);
            var lines = new List<string> { "printer: " + printer, "template: " + template, "document: " + docName, "copies: " + copyCount };
            lines.AddRange(objects.Select(o => o.Name + ": " + o.Text));
            string file = Path.Combine(dir, $"label-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref printed):D4}.txt");
            File.WriteAllLines(file, lines);
            return true;
        }

        public bool EndPrint()
        {
            docName = null;
            return true;
        }

        public bool Close()
        {
            objects = null;
            return true;
        }
    }
}
