/*
 * Computes FNV-1a hashes at widths from 32 to 1024 bits over a byte sequence, using arrays of
 * 32-bit words stored least significant word first. Each public entry point passes its offset
 * basis, prime and output byte count to ComputeHash. ComputeHash XORs each input byte into the
 * lowest word and then multiplies the whole state by the prime through Multiply. The basis and
 * prime tables are built once from decimal strings by ToU32Le, which splits a BigInteger into a
 * fixed number of words.
 */
using System.Numerics;

namespace DorneBex.Core
{
   public static class FnvHash
   {
      public static byte[] Compute1024(IEnumerable<byte> input)
      {
         return ComputeHash(input, Basis1024, Prime1024, 128);
      }

      public static byte[] Compute128(IEnumerable<byte> input)
      {
         return ComputeHash(input, Basis128, Prime128, 16);
      }

      public static byte[] Compute256(IEnumerable<byte> input)
      {
         return ComputeHash(input, Basis256, Prime256, 32);
      }

      public static byte[] Compute32(IEnumerable<byte> input)
      {
         return ComputeHash(input, Basis32, Prime32, 4);
      }

      public static byte[] Compute512(IEnumerable<byte> input)
      {
         return ComputeHash(input, Basis512, Prime512, 64);
      }

      public static byte[] Compute64(IEnumerable<byte> input)
      {
         return ComputeHash(input, Basis64, Prime64, 8);
      }

      /// <summary>
      /// Schoolbook multiplication that keeps only the low arraySize words. Row i pairs hash[i]
      /// with prime[j] only while i + j stays inside the result, so every higher partial product is
      /// dropped and the result wraps at the hash width.
      /// </summary>
      public static uint[] Multiply(uint[] hash, uint[] prime, int arraySize)
      {
         uint[] answer = new uint[arraySize];
         // This array is one slot longer than the result, so a carry out of the top word has
         // somewhere to go; that last slot is never read.
         ulong[] carry = new ulong[arraySize + 1];

         for (int i = 0; i < arraySize; i++)
         {
            ulong bit = 0;
            for (int j = 0; j < arraySize - i; j++)
            {
               // bit holds the high 32 bits of the previous product in this row, which belong one
               // word up. It is added to the next product, and after the row's last product it is
               // dropped.
               ulong product = ((ulong)prime[j] * hash[i]) + bit;
               bit = product >> 32;

               // Adds the low half of the product and any pending carry into word i + j. The upper
               // part of the sum moves one word up, and this slot's carry is cleared as consumed.
               ulong sum = answer[i + j] + (uint)product + carry[i + j];
               answer[i + j] = (uint)sum;
               carry[i + j] = 0;
               carry[i + j + 1] += sum >> 32;
            }
         }

         return answer;
      }

        private static byte[] ComputeHash(IEnumerable<byte> input, uint[] basis, uint[] prime, int size)
        {
            // A null sequence gives null; an empty sequence gives the basis itself.
            if (input == null)
                return null;

            // Without the clone, the first XOR would write into the shared static basis array.
            uint[] hash = (uint[])basis.Clone();
            foreach (byte b in input)
            {
                hash[0] ^= b;
                // size is in bytes, so size >> 2 is the word count; for example, 8 bytes for the
                // 64-bit hash gives 2 words.
                hash = Multiply(hash, prime, size >> 2);
            }

            // Words are emitted lowest first, and then the whole byte sequence is reversed, so the
            // bytes of the most significant word lead the output.
            return hash.SelectMany(v => v.GetBytes(Endianness.Little)).Reverse().ToArray();
        }

        private static uint[] ToU32Le(this BigInteger val, int size)
        {
            return ToU32LeEnumerable(val, size).ToArray();
        }

        /// <summary>
        /// Splits a BigInteger into exactly size words, least significant first, from
        /// BigInteger.ToByteArray's little-endian bytes. Those bytes can include an extra zero sign
        /// byte when the value's top bit is set.
        /// </summary>
        private static IEnumerable<uint> ToU32LeEnumerable(this BigInteger val, int size)
        {
            var yielded = 0;
            var bytes = val.ToByteArray();
            var i = 0;
            // The strict < leaves the last one to four bytes for the tail loop, so a partial final
            // word is packed correctly.
            for (; i < bytes.Length - 4; i += 4)
            {
                yield return bytes[i]
                        + ((uint)bytes[i + 1] << 8)
                        + ((uint)bytes[i + 2] << 16)
                        + ((uint)bytes[i + 3] << 24);

                yielded++;
            }

            // Stopping here drops a leftover sign byte. For example, 2166136261 needs four bytes
            // plus a zero sign byte, so the first loop yields one word and the fifth byte is never
            // read.
            if (yielded >= size)
                yield break;

            var v = 0u;
            var b = 0;
            for (; i < bytes.Length; i++)
            {
                v += (uint)bytes[i] << b;
                b += 8;
            }

            yield return v;
            yielded++;

            // Pads with zero words when the value is shorter than the requested width.
            while (yielded < size)
            {
                yield return 0;
                yielded++;
            }
        }

        /// <summary>
        /// Each table's size matches the word count its Compute method gives Multiply: 1 for 32
        /// bits, up to 32 for 1024 bits.
        /// </summary>
        private static readonly uint[] Prime32 = BigInteger.Parse("16777619").ToU32Le(size: 1);

        private static readonly uint[] Basis32 = BigInteger.Parse("2166136261").ToU32Le(size: 1);

        private static readonly uint[] Prime64 = BigInteger.Parse("1099511628211").ToU32Le(size: 2);

        private static readonly uint[] Basis64 = BigInteger.Parse("14695981039346656037").ToU32Le(size: 2);

        private static readonly uint[] Prime128 = BigInteger.Parse("309485009821345068724781371").ToU32Le(size: 4);

        private static readonly uint[] Basis128 = BigInteger.Parse("144066263297769815596495629667062367629").ToU32Le(size: 4);

        private static readonly uint[] Prime256 = BigInteger.Parse("374144419156711147060143317175368453031918731002211").ToU32Le(size: 8);

        private static readonly uint[] Basis256 = BigInteger.Parse("100029257958052580907070968620625704837092796014241193945225284501741471925557").ToU32Le(size: 8);

        private static readonly uint[] Prime512 = BigInteger.Parse("35835915874844867368919076489095108449946327955754392558399825615420669938882575126094039892345713852759").ToU32Le(size: 16);

        private static readonly uint[] Basis512 = BigInteger.Parse("9659303129496669498009435400716310466090418745672637896108374329434462657994582932197716438449813051892206539805784495328239340083876191928701583869517785").ToU32Le(size: 16);

        private static readonly uint[] Prime1024 = BigInteger.Parse("5016456510113118655434598811035278955030765345404790744303017523831112055108147451509157692220295382716162651878526895249385292291816524375083746691371804094271873160484737966720260389217684476157468082573").ToU32Le(size: 32);

        private static readonly uint[] Basis1024 = BigInteger.Parse("14197795064947621068722070641403218320880622795441933960878474914617582723252296732303717722150864096521202355549365628174669108571814760471015076148029755969804077320157692458563003215304957150157403644460363550505412711285966361610267868082893823963790439336411086884584107735010676915").ToU32Le(size: 32);
   }
}
