// Stand-in for UnityEngine (Unity 6): TextAsset, a text file held as an asset.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text ?? "";
        }

        public string text { get; }
    }
}
