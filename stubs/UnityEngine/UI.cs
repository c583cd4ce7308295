// Stand-in for UnityEngine.UI: the base of a drawn UI element, which TextMeshPro's text builds on.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
    }
}
