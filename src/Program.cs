/*
 * The program's entry point: starts Windows Forms on an STA thread and runs the main window until
 * it closes.
 */
namespace Communications_tool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
