using System.IO.Ports;
using System.Net.Sockets;

namespace Common.Net.Extensions
{
    /// <summary>套接字与串口扩展 / socket and serial port extensions</summary>
    public static class SocketExtension
    {
        /// <summary>安全关闭套接字 (忽略异常) / shuts down and closes the socket, swallowing every exception</summary>
        public static void SafeClose(this Socket socket)
        {
            try
            {
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch
            {
                // 对方已断开 / the peer is already gone
            }

            try
            {
                socket.Close();
            }
            catch
            {
                // 已关闭 / already closed
            }
        }

        /// <summary>安全关闭串口 (忽略异常) / closes and disposes the serial port, swallowing every exception</summary>
        public static void SafeClose(this SerialPort port)
        {
            try
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
            catch
            {
                // 设备已移除 / the device is gone
            }

            try
            {
                port.Dispose();
            }
            catch
            {
                // 已释放 / already disposed
            }
        }

        /// <summary>尝试禁止分片 (仅 IPv4 支持) / tries to set DontFragment; false where the socket does not support it (not IPv4)</summary>
        public static bool TryEnableDontFragment(this Socket socket)
        {
            try
            {
                socket.DontFragment = true;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
