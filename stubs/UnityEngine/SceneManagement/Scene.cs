// Stand-in for UnityEngine.SceneManagement.Scene: the plug-in only passes default(Scene). Not Unity.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
