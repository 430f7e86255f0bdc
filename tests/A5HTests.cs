using System.Collections.Generic;
using System.Runtime.InteropServices;
using TabletCore;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The real A5H class over the Sign.dll stand-in, whose Stub* calls act as the person at the
    /// tablet.
    /// </summary>
    public class A5HTests : System.IDisposable
    {
        [DllImport("Sign.dll")] static extern void StubPressKey(int keyId);
        [DllImport("Sign.dll")] static extern void StubTouch(int x, int y, int pressure, int buttonId);
        [DllImport("Sign.dll")] static extern void StubSetConnected(int connected);

        private readonly A5H.A5H a5h = new A5H.A5H();
        private readonly List<int> pressed = new List<int>();
        private readonly List<int> raw = new List<int>();

        public A5HTests()
        {
            Assert.Equal(0, a5h.Initial());
            a5h.ButtonEvent += (s, e) => pressed.Add(e.ButtonId);
            a5h.ButtonEventRaw += (s, e) => raw.Add(e.ButtonId);
        }

        public void Dispose()
        {
            StubSetConnected(1);
            a5h.Uninitial();
        }

        [Fact]
        public void TabletKeyIsReportedOnceWhenLetGo()
        {
            StubPressKey((int)A5H.Keys.A);
            StubPressKey((int)A5H.Keys.A);
            StubPressKey(0x3E0);
            Assert.Empty(pressed);
            StubPressKey((int)A5H.Keys.Release);
            StubPressKey((int)A5H.Keys.Release);

            Assert.Equal(new[] { (int)A5H.Keys.A }, pressed);
            Assert.Equal(new[] { 0x1E0, 0x1E0, 0x3E0, 0xE0, 0xE0 }, raw);
        }

        [Fact]
        public void TouchPressureIsScaledByTheDevicePressureLevel()
        {
            Assert.Equal(0, a5h.GetDeviceInfo(out TabletInfo info));
            var touches = new List<TabletEventArgs>();
            a5h.TabletEvent += (s, e) => touches.Add(e);

            StubTouch(100, 200, 2048, 0);
            StubTouch(100, 200, 0, 0);

            Assert.Equal(2, touches.Count);
            Assert.Equal(100, touches[0].X);
            Assert.Equal(200, touches[0].Y);
            Assert.Equal(2048f / info.Pressure, touches[0].Pressure, 5);
            Assert.Equal(0f, touches[1].Pressure);
        }

        [Fact]
        public void GetDeviceInfoDescribesTheTablet()
        {
            Assert.Equal(0, a5h.GetDeviceInfo(out TabletInfo info));

            Assert.Equal("A5H", info.Name);
            Assert.Equal(4095, info.Pressure);
            Assert.Equal(new System.Windows.Rect(0, 0, 21000, 14800), info.Region);
            Assert.Equal("256C", info.VendorId);
            Assert.Equal("5101", info.ProductId);
            Assert.Equal("STUB0001", info.Serial);
        }

        [Fact]
        public void UninitialThenInitialRegistersAgain()
        {
            Assert.Equal(0, a5h.Uninitial());
            StubPressKey((int)A5H.Keys.B);
            Assert.Empty(raw);

            Assert.Equal(0, a5h.Initial());
            StubPressKey((int)A5H.Keys.B);
            StubPressKey((int)A5H.Keys.Release);
            Assert.Equal(new[] { (int)A5H.Keys.B }, pressed);
        }

        [Fact]
        public void UnplugReachesDeviceEventAndIsConnected()
        {
            var statuses = new List<int>();
            a5h.DeviceEvent += (s, e) => statuses.Add(e.Status);
            Assert.True(a5h.IsConnected());

            StubSetConnected(0);
            Assert.False(a5h.IsConnected());
            Assert.NotEqual(0, a5h.GetDeviceInfo(out TabletInfo info));
            Assert.Null(info);
            StubSetConnected(1);

            Assert.True(a5h.IsConnected());
            Assert.Equal(2, statuses.Count);
            Assert.NotEqual(0, statuses[0]);
            Assert.Equal(0, statuses[1]);
        }

        [Fact]
        public void SwitchModeDropsThePendingKey()
        {
            StubPressKey((int)A5H.Keys.Del);
            Assert.Equal(1, a5h.SwitchMode(true));
            StubPressKey((int)A5H.Keys.Release);

            Assert.Empty(pressed);
        }
    }
}
