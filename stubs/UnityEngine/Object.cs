// Stand-in for UnityEngine: the engine's base object.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }
}
