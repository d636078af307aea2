/*
 * Declares empty Form and Application types under Windows Forms names; ExecutablePath starts as an
 * empty string.
 */
namespace System.Windows.Forms {
    public class Form {
    }
}
namespace System.Windows.Forms {
    public class Application {
        public static string ExecutablePath = "";
    }
}
