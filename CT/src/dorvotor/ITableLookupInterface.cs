namespace dorvotor
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This is the external interface to the table service.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITableLookupInterface
    {
        /// <summary>
        /// Look up some values in some table file at some URL.
        /// </summary>
        /// <param name="url">the table's url on the net</param>
        /// <param name="rowval">The value to look up in the table's first column</param>
        /// <param name="colval">The value to look up in the table's first row</param>
        /// <param name="rowcompare">The expected value in row-compare</param>
        /// <param name="colcompare">The expected value in col-compare</param>
        /// <returns>The XML table that gets returned.</returns>
        string Lookup(
            [MarshalAs(UnmanagedType.BStr, SizeConst=256)]
            string url, 
            [MarshalAs(UnmanagedType.BStr, SizeConst=256)]
            string rowval, 
            [MarshalAs(UnmanagedType.BStr, SizeConst=256)]
            string colval, 
            [MarshalAs(UnmanagedType.BStr, SizeConst=256)]
            string rowcompare, 
            [MarshalAs(UnmanagedType.BStr, SizeConst=256)]
            string colcompare);

        /// <summary>
        /// Find out when the URL was last refreshed.
        /// </summary>
        /// <param name="url">we are interested in</param>
        /// <returns>The string cast of a date type</returns>
        string LastChecked([MarshalAs(UnmanagedType.BStr, SizeConst=256)] string url);

        /// <summary>
        /// Find out when the URL was last modified
        /// </summary>
        /// <param name="url">We're interested in.</param>
        /// <returns>A date that pertains to the last modification.</returns>
        string LastModified([MarshalAs(UnmanagedType.BStr, SizeConst=256)] string url);
        
        /// <summary>
        /// Discard all cached texts and reload
        /// </summary>
        /// <returns>Whatever comes back.</returns>
        string FlushAll();

        /// <summary>
        /// Find out where in the version stream we are.
        /// </summary>
        string Version { [return: MarshalAs(UnmanagedType.BStr, SizeConst=256)] get; }

        /// <summary>
        /// Get a summary of the table service
        /// </summary>
        string Summary { [return: MarshalAs(UnmanagedType.BStr, SizeConst=256)] get; }

        /// <summary>
        /// Get a test dump.
        /// </summary>
        /// <param name="msg">Message desired in test dump</param>
        /// <returns>The big file - XML</returns>
        string TestLog([MarshalAs(UnmanagedType.BStr, SizeConst=256)] string msg);

        /// <summary>
        /// Dump a test file to the program's stdout
        /// </summary>
        /// <param name="authorization">The authorization string.</param>
        void TestAll([MarshalAs(UnmanagedType.BStr, SizeConst=256)] string authorization);

        /// <param name="url">The URL that the test will go against - must be up and running.</param>
        /// <returns>XML file that shows our real-time validity.</returns>
        string TestAccess([MarshalAs(UnmanagedType.BStr, SizeConst=256)] string url);

        /// <summary>
        /// Works for encompass only.
        /// </summary>
        /// <param name="LEI">the loan guid.</param>
        /// <param name="LoanNumber">the loan number</param>
        /// <returns>the ULI</returns>
        string ULI(
            [MarshalAs(UnmanagedType.BStr, SizeConst=48)]string LEI, 
            [MarshalAs(UnmanagedType.BStr, SizeConst=17)]string LoanNumber);
    }
}
