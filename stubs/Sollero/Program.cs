// Stand-in for the Sollero app: a plain window titled "Sollero".
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "Sollero" });
    }
}
