using System.Numerics;
using System.Security.Cryptography;

namespace Cyletix.Core
{
    /// <summary>
    /// ECDSA P-256 (ES256) signature verification in plain managed code. Only verification
    /// is implemented.
    ///
    /// Points use Jacobian coordinates so inversion happens once per verify rather than
    /// once per addition. Big-endian inputs are turned into BigInteger through its
    /// little-endian byte[] constructor.
    /// </summary>
    public static class Es256
    {
        static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        static readonly BigInteger A = P - 3;                                     // a = -3 mod p
        static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        static readonly BigInteger Gx = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
        static readonly BigInteger Gy = Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");

        struct Pt { public BigInteger X, Y, Z; public bool Inf { get { return Z.IsZero; } } }

        static BigInteger Hex(string h)
        {
            return BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber);
        }

        static BigInteger Big(byte[] be, int off, int len)
        {
            // BigInteger reads little-endian two's complement, so the extra zero high byte keeps
            // values with the top bit set positive; bytes are reversed from big-endian.
            var le = new byte[len + 1];                                           // trailing zero keeps it positive
            for (int i = 0; i < len; i++) le[i] = be[off + len - 1 - i];
            return new BigInteger(le);
        }

        static BigInteger Mod(BigInteger x, BigInteger m)
        {
            var r = x % m;
            // BigInteger % keeps the dividend's sign, e.g. -5 % 7 is -5, so the result is lifted
            // into 0..m-1.
            return r.Sign < 0 ? r + m : r;
        }

        static BigInteger Inv(BigInteger x, BigInteger m)
        {
            // Fermat inversion x^(m-2) mod m; only valid for a prime m, and Mod(0) gives 0 rather
            // than failing.
            return BigInteger.ModPow(Mod(x, m), m - 2, m);                        // modulus is prime
        }

        static Pt Double(Pt q)
        {
            // Doubling infinity or a point with y = 0 gives the point at infinity, here Z = 0.
            if (q.Inf || q.Y.IsZero) return new Pt { X = BigInteger.One, Y = BigInteger.One, Z = BigInteger.Zero };
            BigInteger y2 = Mod(q.Y * q.Y, P);
            BigInteger s = Mod(4 * q.X * y2, P);
            BigInteger z2 = Mod(q.Z * q.Z, P);
            // General Jacobian doubling m = 3X² + a·Z⁴ with a stored as P - 3.
            BigInteger m = Mod(3 * q.X * q.X + A * z2 * z2, P);                   // A = P - 3, a = -3
            BigInteger x3 = Mod(m * m - 2 * s, P);
            return new Pt { X = x3, Y = Mod(m * (s - x3) - 8 * y2 * y2, P), Z = Mod(2 * q.Y * q.Z, P) };
        }

        static Pt Add(Pt p, Pt q)
        {
            if (p.Inf) return q;
            if (q.Inf) return p;
            BigInteger z1 = Mod(p.Z * p.Z, P), z2 = Mod(q.Z * q.Z, P);
            BigInteger u1 = Mod(p.X * z2, P), u2 = Mod(q.X * z1, P);
            BigInteger s1 = Mod(p.Y * z2 * q.Z, P), s2 = Mod(q.Y * z1 * p.Z, P);
            // Equal affine x: either the points are negatives of each other, giving infinity, or
            // equal, where the add formula would divide by zero, so Double is used.
            if (u1 == u2)
            {
                if (s1 != s2) return new Pt { X = BigInteger.One, Y = BigInteger.One, Z = BigInteger.Zero };
                return Double(p);
            }
            BigInteger h = Mod(u2 - u1, P), r = Mod(s2 - s1, P);
            BigInteger hh = Mod(h * h, P), hhh = Mod(hh * h, P), v = Mod(u1 * hh, P);
            BigInteger x3 = Mod(r * r - hhh - 2 * v, P);
            return new Pt { X = x3, Y = Mod(r * (v - x3) - s1 * hhh, P), Z = Mod(h * p.Z * q.Z, P) };
        }

        static Pt Twin(BigInteger u1, BigInteger u2, Pt q)
        {
            var g = new Pt { X = Gx, Y = Gy, Z = BigInteger.One };
            // Shamir's trick: G+Q is precomputed so each bit pair costs at most one addition.
            Pt both = Add(g, q);
            Pt r = new Pt { X = BigInteger.One, Y = BigInteger.One, Z = BigInteger.Zero };
            // Scans 256 bits from the top; u1 and u2 are below N, which fits in 256 bits.
            for (int i = 255; i >= 0; i--)
            {
                r = Double(r);
                bool k1 = !(u1 >> i).IsEven, k2 = !(u2 >> i).IsEven;
                if (k1 && k2) r = Add(r, both);
                else if (k1) r = Add(r, g);
                else if (k2) r = Add(r, q);
            }
            return r;
        }

        /// <summary>
        /// Verify a raw 64-byte (r||s) P-256 signature over the SHA-256 of
        /// <paramref name="data"/> against the public key (qx, qy).
        /// </summary>
        public static bool Verify(byte[] data, byte[] sig, byte[] qx, byte[] qy)
        {
            if (data == null || sig == null || sig.Length != 64 || qx == null || qy == null
                || qx.Length != 32 || qy.Length != 32) return false;
            BigInteger x = Big(qx, 0, 32), y = Big(qy, 0, 32);
            // The key must be a point on y² = x³ - 3x + b with coordinates below P; off-curve keys
            // are refused before any arithmetic.
            if (x >= P || y >= P || Mod(y * y - (x * x * x + A * x + B), P) != 0) return false;  // on-curve
            BigInteger r = Big(sig, 0, 32), s = Big(sig, 32, 32);
            // r and s must lie in 1..N-1; zero would make the inverse of s meaningless.
            if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
            byte[] e;
            using (var h = SHA256.Create()) e = h.ComputeHash(data);
            BigInteger z = Big(e, 0, 32);                                         // 256 bits; no truncation needed
            BigInteger sinv = Inv(s, N);
            Pt R = Twin(Mod(z * sinv, N), Mod(r * sinv, N), new Pt { X = x, Y = y, Z = BigInteger.One });
            if (R.Inf) return false;
            BigInteger zi = Inv(R.Z, P);
            // Convert x back to affine (X / Z²), then reduce mod N because r was taken mod N.
            return Mod(Mod(R.X * zi * zi, P), N) == r;
        }
    }
}
