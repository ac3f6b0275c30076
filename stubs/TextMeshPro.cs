// Stand-in for TextMeshPro: a UI text holds its string.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour { public string text = ""; }
}
