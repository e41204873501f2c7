/*
 * Runs SQL text against the database named by the ChatDB connection string, opening a new
 * connection for each call and closing it when the call returns. WriteContent executes a statement
 * for its effect; ReadContent loads the result into a DataTable and shows it in the records
 * window's dgvRecords grid.
 */
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace ChatClient
{
    /// <summary>
    /// Frm_Chat's chat records database (MariaDB, connection string "ChatDB" in App.config).
    /// </summary>
    public class OleDB
    {
        private readonly Frm_Records recordsForm;

        public OleDB()
        {
        }

        /// <summary>
        /// A reader that shows what ReadContent finds in the given records window.
        /// </summary>
        public OleDB(Frm_Records recordsForm)
        {
            this.recordsForm = recordsForm;
        }

        private static MySqlConnection Open()
        {
            MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["ChatDB"].ConnectionString);
            connection.Open();
            return connection;
        }

        public void WriteContent(string sql)
        {
            using (MySqlConnection connection = Open())
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public void ReadContent(string sql)
        {
            DataTable table = new DataTable();
            using (MySqlConnection connection = Open())
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(sql, connection))
            {
                adapter.Fill(table);
            }
            // Needs the constructor that takes a Frm_Records; with the parameterless one
            // recordsForm is null and this throws after the query has run.
            recordsForm.dgvRecords.DataSource = table;
        }
    }
}
