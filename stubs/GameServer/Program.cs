// GameServer: see the README.
namespace GameServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
