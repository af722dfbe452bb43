using System;

namespace UpdateDB
{
    /// <summary>
    /// Example: upgrades the database given as the argument in place, importing lookup tables from
    /// data.xml, tree_work.xml and projects.xml beside it when it is a public one.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ConverterLib.Converter.UpdateDB(args[0]);
            Console.WriteLine("Upgraded " + args[0]);
        }
    }
}
