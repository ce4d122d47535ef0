/*
 * Builds a loan identifier from an LEI and a loan number, then appends two mod-97 check digits.
 * Failures come back as strings starting with "ERROR: " instead of exceptions, so callers must
 * test for that prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace uli
{
  public static class ULIServices
  {
    /// <summary>
    ///  Generate ULI from 20-char LEI and 1-23 char loan number (a to z and 0 to 9 only)
    /// </summary>
    public static string ULI(string lei, string LoanNumber)
    {
      if (string.IsNullOrEmpty(lei))
        return "ERROR: The provided LEI is empty";
      if (!lei.All(char.IsLetterOrDigit))
        return "ERROR: The provided LEI contains invalid characters. It must be alphanumeric only.";
      if (lei.Length != 20)
        return "ERROR: The provided LEI is of incorrect length " + lei.Length + ". It must be 20 characters long.";
      if (string.IsNullOrEmpty(LoanNumber))
        return "ERROR: The provided Loan Number is empty.";
      if (!LoanNumber.All(char.IsLetterOrDigit))
        return "ERROR: The provided Loan Number contains invalid characters. It must be alphanumeric only.";
      if (LoanNumber.Length > 23)
        return "ERROR: The provided Loan Number is too long.  It must be limited to 23 characters.";
      string preliminary = lei + LoanNumber;
      // Two zero placeholders stand where the check digits will go before the remainder is taken.
      string suffix_preliminary = preliminary + "00";
      try
      {
        string suff_string = new string(suffix_preliminary.SelectMany(c => EquivDigits(c)).ToArray());
        BigInteger value = BigInteger.Parse(suff_string);
        // The remainder is 0 to 96, so the result is 2 to 98. For example, a remainder of 96 gives
        // 2, which D2 prints as "02".
        uint last = 98 - value % 97;
        return preliminary + last.ToString("D2");
      }
      catch (Exception exc)
      {
        return "ERROR: " + exc.Message;
      }
    }


    static IEnumerable<char> EquivDigits(char c)
    {
      if (char.IsDigit(c))
      {
        return new char[] { c };
      }
      else if (char.IsLetter(c))
      {
        // Letters map to 10 plus their alphabet position, so 'b' or 'B' becomes "11".
        return (10 + char.ToUpper(c) - 'A').ToString("D2").ToArray();
      }
      throw new Exception("No conversion to digits for '" + c + "'.");
    }
  }
}
