// The company and system connections under the name the invoice print reads them as.
global using MsSqlConnection = Microsoft.Data.SqlClient.SqlConnection;
