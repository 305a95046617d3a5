/*
 * Progress window shown while updates apply. Its title and label are replaced with localized text
 * unless the shared localizer reports English.
 */
using System;
using System.Windows.Forms;
using Lorvator.Languages;


namespace Lorvator.Updater
{
    public partial class Updater : Form, ILocalizable
    {
        public void Localize()
        {
            if (!ReadCsv.IsEnglish)
            {
                this.Text = ReadCsv.SharedLocalizer[Strings.Label.Lorvator_Updater];
                this.lblCurrentFile.Text = ReadCsv.SharedLocalizer[Strings.Label.Current_File];
            }
        }

        public Updater()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the label it relabels.
            this.Localize();
        }

        private void Updater_Load(object sender, EventArgs e)
        {

        }

    }
}
