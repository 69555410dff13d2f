// Stand-in for the installed program. The real program is outside this project; the setup's
// build zips this one as its Payload, so that there is an exe named "QuaviTro Live.exe" to
// extract, start and close. It only stays open until its user closes its message.
using System;
using System.Windows.Forms;

namespace BelveDor.Stub {
    public static class Program {
        [STAThread]
        public static void Main() {
            MessageBox.Show("This is the stand-in for the program that the setup installs.", "QuaviTro Live");
        }
    }
}
