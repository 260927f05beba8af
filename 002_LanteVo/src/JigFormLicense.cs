/*
 * Window showing bundled open-source license text; its only behavior is closing when the Close
 * button is clicked.
 */
using System;
using System.Windows.Forms;

namespace LanteVo
{
    public partial class JigFormLicense : Form
    {
        public JigFormLicense()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to Load by the designer, but does nothing.
        /// </summary>
        private void JigFormLicense_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// 閉じるボダンが押下された場合にFormを終了する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonLicenceOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
