/*
 * Starts the Windows Forms app with Form1 as its main window. Before that, the static constructor
 * hooks up assembly resolution.
 */
using System;
using System.Windows.Forms;

namespace ProvisionTool
{
    static class Program
    {
        public static ExceptionAssist sExceptionAssist;

        public static WindowsShortcutKey sWinShortKey = new WindowsShortcutKey();
        public static EckyLanguage.Config sConfig = new EckyLanguage.Config("DefaultConfig.ini");

        /// <summary>
        /// The static field initializers run before this body, so the DefaultConfig.ini Config is
        /// built before the resolve handler is attached.
        /// </summary>
        static Program()
        {
            // ProgramFiles gives the x86 folder when a 32-bit process runs on 64-bit Windows.
            string qdartBinPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Qualcomm\\QDART\\bin";
            MESUtils.AssemblyHelper.SetPrivateBinPath(new string[] { qdartBinPath });
            AppDomain.CurrentDomain.AssemblyResolve += MESUtils.AssemblyHelper.CurrentDomainOnAssemblyResolve;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
