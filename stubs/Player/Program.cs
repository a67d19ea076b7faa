// Player: see the README.
namespace PlayerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
