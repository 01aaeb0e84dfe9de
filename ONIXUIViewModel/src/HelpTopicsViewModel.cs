/*
 * Exposes one help file as a display header plus a command that launches the file, with the path
 * fixed at construction.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using System.IO;


namespace ONIXUIViewModel
{
    public class HelpTopicsViewModel
    {
        #region DECLARATIONS
        private readonly ICommand _command;
        private string _helpFileName;
        private string headerStr;
        #endregion DECLARATIONS

        public HelpTopicsViewModel(string helpFileName)
        {
            this._command = new CommandViewModel(this.Execute);
            _helpFileName = helpFileName;
            // The header drops the folder and extension, so a path such as Docs\UserGuide.chm
            // gives the header UserGuide.
            this.Header = Path.GetFileNameWithoutExtension(_helpFileName);
        }

        public string Header
        {
            get { return headerStr; }
            set { headerStr = value; }
           
        }

        public ICommand HelpTopicsCommand
        {
            get { return _command; }

        }

        private void Execute()
        {
            try
            {
                // Process.Start is given the stored path. Any exception it throws is written to
                // the console and not rethrown, so the command fails quietly.
                Process.Start(_helpFileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }
    }
}
