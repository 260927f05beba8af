using System;
using System.Windows.Forms;
using LanteVo.Common;

namespace LanteVo
{
    public partial class JigDiaglogVersion : Form
    {
        /// <summary>
        /// Shows the application version and the versions read from the sequence's version.txt
        /// files, with the same names the start of a cycle writes to the log. A version that was
        /// never read is shown empty.
        /// </summary>
        public JigDiaglogVersion()
        {
            InitializeComponent();
            this.labelVersion.Text =
                "MAPPS Version : " + JigCommon.ApplicationVersionStr + Environment.NewLine +
                "Inspection Version : " + JigCommon.SeqPackageVersion + Environment.NewLine +
                "DATA Version : " + JigCommon.SeqVersion;
        }

        /// <summary>
        /// OKボタンが押下された場合にFormを終了する
        /// </summary>
        private void ButtonOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
