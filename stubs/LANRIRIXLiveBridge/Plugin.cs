// Stand-in for the 弹幕姬 plugin LANRIRIXLiveBridge.dll, which is built outside this project and
// can't be had here. It only gives the setup wizard a real DLL to embed and install.
namespace LANRIRIXLiveBridge
{
    public sealed class Plugin
    {
        public const string Name = "六青小站直播桥";
    }
}
