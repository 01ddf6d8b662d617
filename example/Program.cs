using System;
using System.Windows.Forms;
using Nfe;

namespace Example
{
    /// <summary>
    /// Opens the DANFE of an NF-e XML: Example.exe xmlPath [logoPath] [status].
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            FormDANFE form = new FormDANFE();
            form.openDanfe(args[0], args.Length > 1 ? args[1] : "", args.Length > 2 ? int.Parse(args[2]) : 0);
            Application.Run(form);
        }
    }
}
