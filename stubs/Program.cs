// Starts the stand-ins: the SQL Server TDS front end on 127.0.0.1:1433 (statements run on PostgreSQL)
// and the OnDoc REST API on http://localhost:44334/.
// Usage: Stubs <api key> <Npgsql connection string of edoka_dms>
var tds = new TdsServer(1433, "127.0.0.1");
var api = new RestApi("http://localhost:44334/", args[0], args[1]);
Console.WriteLine("stubs: TDS on 127.0.0.1:1433, REST API on http://localhost:44334/");
await await Task.WhenAny(tds.Run(), api.Run());
