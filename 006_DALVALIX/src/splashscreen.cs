/*
 * Splash form whose layout comes from designer code; Load does nothing.
 */
using System;
using System.Windows.Forms;

namespace DALVALIX;

public partial class splashscreen : Form
{
    public splashscreen()
    {
        InitializeComponent();
    }

    private void splashscreen_Load(object sender, EventArgs e)
    {
    }
}
