/*
 * Opens the window when run without arguments. Otherwise it performs one conversion from the
 * command line and returns 0 on success, 1 on any exception and 2 on malformed arguments.
 */
using System;
using System.Linq;
using System.Windows.Forms;

/// <summary>起動入口</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            try
            {
                if (args.Length < 4 || args[0] != "--convert") return 2;
                var r = Engine.LoadPatch(args[1]);
                // Expects --convert, the patch, one path per source and then the output; a recipe
                // with 2 sources needs 5 arguments.
                if (args.Length != r.sources.Length + 3) return 2;
                string[] f = args.Skip(2).Take(r.sources.Length).ToArray();
                byte[] data = Engine.Convert(r, f);
                Engine.Save(args[args.Length - 1], data, f.Concat(new[] { args[1] }).ToArray(), false);
                return 0;
            }
            catch { return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        return 0;
    }
}
