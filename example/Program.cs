// Does what the desktop COM caller does: connects, signs in, asks the server's date, writes a small
// table and reads it back.
using System;
using System.Data;
using System.IO;
using KBiHscniBD;

public static class Example
{
    public static void Main(string[] args)
    {
        // Set_Appserver takes the host and the port from the first two arguments, and the third
        // argument is sent as the only element of the login data.
        KBiHscni server = new KBiHscni();
        server.Set_Appserver(args[0], args[1]);

        object dataOut;
        string error;
        int login = server.ProgramLogin(new object[] { args[2] }, out dataOut, out error);
        Console.WriteLine("ProgramLogin: " + login + " " + error);
        // A result of 1 means the login failed and error says why; the calls below need a
        // signed-in session, so the program stops here.
        if (login == 1)
        {
            return;
        }
        Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());

        server.EjecutarSQL(new object[] { "DROP TABLE IF EXISTS ejemplo", "CREATE TABLE ejemplo (codigo, nombre)",
            "INSERT INTO ejemplo VALUES (1, 'Ana'), (2, 'Luis')" }, out dataOut, out error);
        int recsOut;
        // DBNull.Value stands for no query parameters, and Count -1 with an empty CommandText asks
        // for every row of the table named ejemplo.
        object parametros = DBNull.Value, ownerData = null;
        byte[] xml = (byte[])server.AS_GetRecords("ejemplo", -1, out recsOut, 0, "", ref parametros, ref ownerData);
        DataTable table = new DataTable();
        // The result is UTF-8 XML that carries its own schema, so ReadXml rebuilds the columns as
        // well as the rows.
        table.ReadXml(new MemoryStream(xml));
        foreach (DataRow row in table.Rows)
        {
            Console.WriteLine(string.Join(" ", row.ItemArray));
        }
        server.Dispose();
    }
}
