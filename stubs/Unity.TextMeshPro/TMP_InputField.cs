// Stand-in for the engine's Unity.TextMeshPro assembly: an input field is only its text here.
namespace TMPro
{
    public class TMP_InputField
    {
        public string text { get; set; } = "";
    }
}
