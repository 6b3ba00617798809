// Does what a COM caller of KGnLabel does: connect, log in and run one SQL statement.
// Arguments: host port user password sql
using System;
using KGnLabelBD;

class Program
{
    static void Main(string[] args)
    {
        KGnLabel label = new KGnLabel();
        label.Set_Appserver(args[0], args[1]);
        object dataOUT;
        string error;
        int code = label.ProgramLogin(new object[] { args[2], args[3] }, out dataOUT, out error);
        Console.WriteLine(code + " " + error);
        if (code == 0)
        {
            code = label.EjecutarSQL(new object[] { args[4] }, out dataOUT, out error);
            Console.WriteLine(code + " " + error);
            foreach (object item in (object[])dataOUT)
                Console.WriteLine(item);
        }
        label.Dispose();
    }
}
