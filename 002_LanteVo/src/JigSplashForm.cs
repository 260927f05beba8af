/*
 * Borderless, screen-centered logo splash. An AppMode setting of "D" swaps in the develop logo.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanteVo
{
    public partial class JigSplashForm : Form
    {
        public JigSplashForm()
        {
            InitializeComponent();
            // 通常時以外はロゴを変える
            if(Properties.Settings.Default.AppMode == "D")
            {
                this.LogoScreen.Image = Properties.Resources.Mapps_develop;
            }

        }
    }
}
