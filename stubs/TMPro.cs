// Stand-in for the host's text library (TMPro), which is not served here: a text field only.
namespace TMPro { public class TMP_Text { public string text = ""; } }
