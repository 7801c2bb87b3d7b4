/*
 * Shows licence text: the constructor reads an RTF file from a fixed install path, strips its
 * formatting to plain text, and puts it in textBlockEula, or a not-found message if the file is
 * absent.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace BrabeLia
{
    public partial class EulaView
    {
        private string _file = "";
        public EulaView()
        {
            InitializeComponent();
            LoadEULA();
        }

        private void LoadEULA()
        {
            var eula = GetEula();
            if (eula == null) eula = "End User Licencse Agreement was not found.";

            textBlockEula.Text = eula;
        }

        private string GetEula()
        {
            // A 64-bit OS uses the "Program Files (x86)" folder.
            if (Environment.Is64BitOperatingSystem)
            {
                _file = "C:\\Program Files (x86)\\SyreVio\\BrabeLia\\EULA.rtf";
            }
            else
            {
                _file = "C:\\Program Files\\SyreVio\\BrabeLia\\Eula.rtf";
            }

            if (!File.Exists(_file)) return null;

            // The WinForms RichTextBox parses the RTF, so its Text property returns the plain
            // text.
            var rtb = new RichTextBox();
            var rtf = File.ReadAllText(_file);

            rtb.Rtf = rtf;
            var eula = rtb.Text;
            rtb.Dispose();
            return eula;
        }
    }
}
