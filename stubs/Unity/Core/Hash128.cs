// Stand-in for the Unity engine (Hash128); not the engine. A deterministic 128-bit hash of the UTF-8
// text (MD5 here; Unity's own algorithm differs, so values are not Unity's).
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public struct Hash128
    {
        ulong m_High;
        ulong m_Low;

        public static Hash128 Compute(string data)
        {
            byte[] digest = MD5.HashData(Encoding.UTF8.GetBytes(data ?? string.Empty));
            var h = new Hash128();
            for (int i = 0; i < 8; i++) h.m_High = (h.m_High << 8) | digest[i];
            for (int i = 8; i < 16; i++) h.m_Low = (h.m_Low << 8) | digest[i];
            return h;
        }

        public override string ToString() => m_High.ToString("x16") + m_Low.ToString("x16");
    }
}
