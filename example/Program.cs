// Does the host's part: on Windows, COM+ creates the TableLookupService and a client calls it. Here
// one service is created, and each line of standard input names an ITableLookupInterface member
// and its arguments, separated by single spaces; the last argument takes the rest of the line.
using System;
using System.Linq;
using dorvotor;

namespace TableClient
{
    class Program
    {
        static void Main()
        {
            ITableLookupInterface service = new TableLookupService();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string name = line.Split(' ')[0];
                string[] a;
                switch (name)
                {
                    case "Lookup":
                        a = Args(line, 5);
                        Console.WriteLine(service.Lookup(a[0], a[1], a[2], a[3], a[4]));
                        break;
                    case "LastChecked":
                        Console.WriteLine(service.LastChecked(Args(line, 1)[0]));
                        break;
                    case "LastModified":
                        Console.WriteLine(service.LastModified(Args(line, 1)[0]));
                        break;
                    case "FlushAll":
                        Console.WriteLine(service.FlushAll());
                        break;
                    case "Version":
                        Console.WriteLine(service.Version);
                        break;
                    case "Summary":
                        Console.WriteLine(service.Summary);
                        break;
                    case "TestLog":
                        Console.WriteLine(service.TestLog(Args(line, 1)[0]));
                        break;
                    case "TestAll":
                        service.TestAll(Args(line, 1)[0]);
                        break;
                    case "TestAccess":
                        Console.WriteLine(service.TestAccess(Args(line, 1)[0]));
                        break;
                    case "ULI":
                        a = Args(line, 2);
                        Console.WriteLine(service.ULI(a[0], a[1]));
                        break;
                    default:
                        Console.WriteLine("No member named '" + name + "'.");
                        break;
                }
            }
        }

        /// <summary>
        /// The n arguments after the member's name; missing ones are empty.
        /// </summary>
        static string[] Args(string line, int n)
        {
            return line.Split(new char[] { ' ' }, n + 1).Skip(1).Concat(Enumerable.Repeat(string.Empty, n)).Take(n).ToArray();
        }
    }
}
