using System;

namespace System.Numerics
{
    // Integers specifically for LEI and ULI
    public class BigInteger
    {
        // 512 bits is the maximum we should need
        private const int nwords = 16; // for 512 bits each a uint
        private uint[] bits = new uint[nwords];  // supporting up to 512 bit big integer.
        private const uint top = 0x80000000; // the bit at the top of the word when we shift left, to test for carry.
        private const uint bottom = 0x00000001; // the lowest bit when we shift right, to test for carry.
        private const ulong carrycheck = 0x0000000100000000; // used to see the bit that overflows bit 32 when adding
        private const ulong mask32 = 0x00000000ffffffff; // 32 bit mask.

        public void Clear()
        {
            // Clear all bits to zero
            Array.Clear(this.bits,0,nwords);
        }
        public BigInteger()
        {
            // Default constructor leaves the value at zero.
            Clear();
        }
        
        public BigInteger(uint lo)
        {
            Clear();
            this.bits[0] = lo;
        }
        /// <summary>
        /// Bits shifted out of the top word are lost, so the value wraps modulo 2^512.
        /// </summary>
        public void Double()
        {
            // Multiply by two, simple shift left 1. Overflow beyond 512 bits is ignored.
            bool carry = false;
            for (int i = 0; i < nwords; i++)
            {
                uint word = this.bits[i];
                bool nextcarry = (word & top) != 0;
                word <<= 1;
                if (carry)
                {
                    word |= bottom;
                }
                carry = nextcarry;
                this.bits[i] = word;
            }
        }
        
        public void Halve()
        {
            // Divide by two. 
            bool carry = false;
            for (int i = nwords - 1; i >= 0; i--)
            {
                uint word = this.bits[i];
                bool nextcarry = (word & bottom) != 0;
                word >>= 1;
                if (carry)
                {
                    word |= top;
                }
                carry = nextcarry;
                this.bits[i] = word;
            }
        }

     
        public BigInteger Copy()
        {
            // Our own Copy method - copy all the words before returning.
            BigInteger b = new BigInteger(0);
            Array.Copy(this.bits, b.bits, nwords);
            return b;
        }
        public void Add(BigInteger addend)
        {
            // Add the passed number to ourselves. No overflow checking.
            bool carry = false;
            for (int i = 0; i < nwords; i++)
            {
                ulong sum = addend.bits[i];
                sum += this.bits[i];
                if (carry)
                {
                    sum++;
                }
                // Bit 32 of the 64-bit sum is the carry into the next word; carry out of the top
                // word is dropped.
                carry = (sum & carrycheck) != 0;
                this.bits[i] = Convert.ToUInt32(sum & mask32);
            }
        }
        //-----------------------------------------------------------------------------------
        // Multiply by ten, used to parse incoming ascii strings.
        private void MulTen()
        {
            // x*10 = x*8 + x*2: after one doubling a copy holds 2x, two more doublings give 8x,
            // then the copy is added.
            this.Double();
            BigInteger two = this.Copy();
            this.Double();
            this.Double();
            this.Add(two);
        }

        public BigInteger(string str)
        {
            // Create the value, parsing the passed string.
            // We assume the string can contain only 0..9
            // There is no overflow checking.
            // Inefficient;
            Clear();
            if (str == null) return;
            foreach (char ch in str)
            {
                switch (ch)
                {
                    case '0':
                        this.MulTen();
                        break;
                    case '1':
                        this.MulTen();
                        this.Add(BigInteger.One);
                        break;
                    case '2':
                        this.MulTen();
                        this.Add(BigInteger.Two);
                        break;
                    case '3':
                        this.MulTen();
                        this.Add(BigInteger.Three);
                        break;
                    case '4':
                        this.MulTen();
                        this.Add(BigInteger.Four);
                        break;
                    case '5':
                        this.MulTen();
                        this.Add(BigInteger.Five);
                        break;
                    case '6':
                        this.MulTen();
                        this.Add(BigInteger.Six);
                        break;
                    case '7':
                        this.MulTen();
                        this.Add(BigInteger.Seven);
                        break;
                    case '8':
                        this.MulTen();
                        this.Add(BigInteger.Eight);
                        break;
                    case '9':
                        this.MulTen();
                        this.Add(BigInteger.Nine);
                        break;
                    // Parsing stops at the first non-digit, keeping the digits read so far; "12a3"
                    // gives 12.
                    default:
                        return;
                }
            }
        }
        public void Subtract(BigInteger subtrand)
        {
            // Subtract the passed number from ourselves. No overflow checking.
            BigInteger invert = subtrand.Copy();
            for (int i = 0; i < nwords; i++)
            {
                // Use a XOR mask of all 1s to invert bits.
                invert.bits[i] ^= 0xffffffff;
            }
            // Add one for two's complement.
            invert.Add(BigInteger.One);
            // Add the inversion to ourselves to calculate the subtraction.
            this.Add(invert);
        }

        public int compareTo(BigInteger u)
        {
            // Our own compare a with passed u. One, zero or minusone.
            // The words are compared as unsigned, from the highest down.
            for (int i = nwords - 1; i >= 0; i--)
            {
                if (this.bits[i] < u.bits[i]) return -1;
                if (this.bits[i] > u.bits[i]) return 1;
            }
            return 0;
        }
        
        /// <summary>
        /// Returns one more than the index of the highest set bit: 1 gives 1, 8 gives 4, and zero
        /// gives 0.
        /// </summary>
        public int Log2()
        {
            // Telling whole figure of log2
            // Go from highest to lowest (big endian).
            int l2 = 512;
            for (int i = nwords - 1; i >= 0; i--)
            {
                uint word = this.bits[i];
                if (word == 0)
                {
                    // The whole word off the word was empty.
                    l2 -= 32;
                    continue;
                }
                // High bit of the first word.
                uint l2bit = top;
                // Base LOG2 is 32 for this full word.
                l2--;
                while ((l2bit & word) == 0)
                {
                    // While the bits are clear down to the highest set.
                    l2--;
                    l2bit >>= 1;
                }

                break;
            }
            return l2;
        }
        public uint Mod(uint modulus, ref BigInteger quotient)
        {
            // Mod implements binary long division.
            // It isn't fast but is simple. quotient is output.
            quotient.Clear();
            // Avoid the attempt to divide by zero exception.
            if (modulus == 0)
            {
                // With modulus zero, the quotient becomes all ones (zero minus one wraps) and the
                // remainder 0xffffffff.
                quotient.Subtract(BigInteger.One);
                return 0xffffffff;
            }
            BigInteger bimodulus = new BigInteger(modulus);
            BigInteger remainder = this.Copy();
            // Remainder less than modulus, met the terminating condition.
            int delta = remainder.compareTo(bimodulus);
            if (delta < 0) return remainder.bits[0];
            if (delta == 0)
            {
                quotient.Add(BigInteger.One);
                return 0;
            }
            // Expand the modulus until it's just over the bits left
            // Double the quotient bit (free) for each time we double the
            // divisor. 
            // This will break down the divisor into LOG2(a)-LOG2(modulus)
            // iterations.
            // We iterate k times.
            BigInteger one = BigInteger.One.Copy();
            // Aligns the divisor's top bit with the remainder's; for 100 mod 10, k = 7 - 4 = 3, so
            // the divisor starts at 80 and one at 8.
            int k = remainder.Log2() - bimodulus.Log2();
            for (int i = k; i > 0; i--)
            {
                bimodulus.Double();
                one.Double();
            }


            for (;;)
            {
                // When the remainder equals the modulus we're complete.
                int compare = remainder.compareTo(bimodulus);
                if (compare == 0)
                {
                    quotient.Add(one);
                    return 0;
                }

                // A quotient bit is added only when the shifted divisor fits, and each pass halves
                // both back toward the original modulus.
                if (compare > 0)
                {
                    // If remainder exceeds the shifted modulus, subtract it.
                    quotient.Add(one);
                    remainder.Subtract(bimodulus);
                }

                // At k == 0 the divisor is back to the original modulus and the remainder is
                // already below it.
                if (k <= 0)
                {
                    // The remainder is now smaller than the modulus so we're done.
                    break;
                }

                // Reduce our division by halving the divisor and this powers of two.
                // This width geometrically narrows our target
                k--;
                bimodulus.Halve();
                one.Halve();

            }
            // Return the remainder.
            return remainder.bits[0];
        }
        /// <summary>
        /// These shared instances are passed to Add and Copy and must not be changed in place.
        /// </summary>
        public static readonly BigInteger One = new BigInteger(1);
        public static readonly BigInteger Two = new BigInteger(2);
        public static readonly BigInteger Three = new BigInteger(3);
        public static readonly BigInteger Four = new BigInteger(4);
        public static readonly BigInteger Five = new BigInteger(5);
        public static readonly BigInteger Six = new BigInteger(6);
        public static readonly BigInteger Seven = new BigInteger(7);
        public static readonly BigInteger Eight = new BigInteger(8);
        public static readonly BigInteger Nine = new BigInteger(9);
        public static readonly BigInteger Zero = 
            new BigInteger(0);
        public override string ToString()
        {
            // Convert a BigInteger into ascii.
            BigInteger rest = this.Copy();
            string ret = string.Empty;
            BigInteger quotient = new BigInteger();
            // Digits come out least significant first and are prepended; zero still gives "0"
            // because the loop runs once before testing the quotient.
            for (; ;)
            {
                uint digit = rest.Mod(10, ref quotient);
                char ch = '?';
                switch (digit)
                {
                    case 0:
                        ch = '0';
                        break;
                    case 1:
                        ch = '1';
                        break;
                    case 2:
                        ch = '2';
                        break;
                    case 3:
                        ch = '3';
                        break;
                    case 4:
                        ch = '4';
                        break;
                    case 5:
                        ch = '5';
                        break;
                    case 6:
                        ch = '6';
                        break;
                    case 7:
                        ch = '7';
                        break;
                    case 8:
                        ch = '8';
                        break;
                    case 9:
                        ch = '9';
                        break;
                    default:
                        break;
                }
                ret = ch.ToString() + ret;
                
                if (quotient.compareTo(BigInteger.Zero) == 0)
                {
                    break;
                }

                // The quotient becomes the next value to divide by ten.
                rest = quotient.Copy();
            }
            return ret;
        }
        public static BigInteger Parse(string s)
        {
            // Build a big integer from a decimal string.
            return new BigInteger(s);
        }
        public static uint operator %(BigInteger a, uint modulus)
        {
            // Get the modulus of a BigInteger.
            BigInteger quotient = new BigInteger();
            return a.Mod(modulus, ref quotient);
        }

    }
}
