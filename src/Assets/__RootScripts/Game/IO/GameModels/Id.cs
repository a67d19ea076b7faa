/*
 * Network object that carries a single uid string.
 */
namespace Bellanor
{
    [NetworkObjectMetaData]
    public class Id : NetworkObject
    {
        [NetworkObjectAttributeAlias("uid")]
        public string uid;
    }
}
