// Stand-in for Unity's TextMesh Pro text (TMPro), which no registry serves: a UI label that only holds its text.
namespace TMPro;

public class TMP_Text : UnityEngine.Behaviour
{
    public string text = "";
}
