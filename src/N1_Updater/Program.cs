/*
 * Runs F_N1Updater as the main form until it closes.
 */
using System.Windows.Forms;

namespace N1_Updater
{
    static class Program
    {
        static void Main()
        {
            Application.Run(new F_N1Updater());
        }
    }
}
