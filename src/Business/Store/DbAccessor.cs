/*
 * Inserts one broadcast exchange message per call as a row of the database's BCastExgMessages
 * table, through Npgsql. Text fields are cut at their first NUL before binding, and every value
 * goes in as a named parameter rather than being spliced into the SQL.
 */
using System;
using Npgsql;

namespace Business.Store
{
    /// <summary>Writes to the OMS database (PostgreSQL); the schema is BCastExgMessages.sql beside this file.</summary>
    public class DbAccessor
    {
        #region Variables
        private string m_ConnectionString;
        #endregion Variables

        #region Constructors
        public DbAccessor(string connectionString)
        {
            m_ConnectionString = connectionString;
        }
        #endregion Constructors

        #region Methods
        public void UpdateBCastExgMessages(int marketSegmentId, int msgCode, long timeStamp, string actionCode, int msgLength, string message)
        {
            // A fresh connection is opened for each insert and closed when the using blocks end,
            // even if ExecuteNonQuery throws.
            using (NpgsqlConnection connection = new NpgsqlConnection(m_ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand("INSERT INTO BCastExgMessages (MarketSegmentID, MsgCode, TimeStamp, ActionCode, MsgLength, Message) " +
                "VALUES (@segment, @code, @time, @action, @length, @message)", connection))
            {
                command.Parameters.AddWithValue("segment", marketSegmentId);
                command.Parameters.AddWithValue("code", msgCode);
                command.Parameters.AddWithValue("time", timeStamp);
                command.Parameters.AddWithValue("action", CutAtNul(actionCode));
                command.Parameters.AddWithValue("length", msgLength);
                command.Parameters.AddWithValue("message", CutAtNul(message));
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        // PostgreSQL text holds no NUL; the exchange pads its fixed-size fields with them.
        private static string CutAtNul(string text)
        {
            // For example, "NEWS\0\0\0" becomes "NEWS", while a string with no NUL is returned as
            // it is.
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }
        #endregion Methods
    }
}
