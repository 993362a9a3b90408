/*
 * Wraps one SQLite connection and one command for a single statement. The constructor opens the
 * connection through SqlConnectionFactory, sets the text and binds positional arguments, and
 * Dispose releases both. Values are converted when bound: enums become integers and TimeSpans
 * become DateTimes offset from SqlReader.Epoch, which SqlReader reverses when reading.
 * AppendOrdering and AppendPaging extend the statement text after construction, so call them
 * before any Execute method and in that order, which puts ORDER BY before LIMIT.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.DAL
{
    public class SqlCommand : IDisposable
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IGenericDiagnosticEventReporter _dbErrorReporter;
        private SQLiteConnection _connection;
        private SQLiteCommand _command;

        /// <summary>
        /// Lets the Append methods extend the statement after construction.
        /// </summary>
        public string Text
        {
            get => _command.CommandText;
            set => _command.CommandText = value;
        }

        public SqlCommand(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter, string statement, params object[] args)
        {
            _dbErrorReporter = dbErrorReporter;
            CreateConnection(settings);

            try
            {
                _command = _connection.CreateCommand();
                _command.CommandText = statement;
                // Arguments bind in order to the statement's positional ? placeholders, so their
                // count and order must match the statement text.
                foreach (object arg in args) AddParameter(arg);
            }
            catch (Exception ex)
            {
                // Closes the connection that was already opened so it is not left open when
                // construction fails. A failure to close is ignored, so the caller sees the
                // original exception inside the ApplicationException.
                try
                {
                    _connection.Close();
                }
                catch
                {
                    // ignored
                }
                throw new ApplicationException("Failed to create SQL command", ex);
            }
        }

        /// <summary>
        /// Disposes the command before its connection, each in its own try, so a failure in one
        /// still lets the other be released. The fields are set to null, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);

            // Dispose command
            try
            {
                if (_command != null)
                {
                    _command.Dispose();
                    _command = null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to dispose SQL command");
            }

            // Dispose connection
            try
            {
                if (_connection != null)
                {
                    _connection.Dispose();
                    _connection = null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to dispose SQL connection");
            }
        }

        /// <summary>
        /// Converts the value to a form SQLite stores; null and unhandled types are bound
        /// unchanged.
        /// </summary>
        public void AddParameter(object value)
        {
            SQLiteParameter parameter = _command.CreateParameter();    

            if (value != null)
            {
                Type valueType = value.GetType();
                // Unboxing to int requires an enum whose underlying type is int; other underlying
                // types throw InvalidCastException.
                if (valueType.IsEnum)
                {
                    parameter.Value = (int)value;
                    _command.Parameters.Add(parameter);
                    return;
                }
                
                var valueTimeSpan = value as TimeSpan?;
                // Stored as a DateTime: a span of 90 minutes binds as 1970-01-01 01:30:00, and
                // SqlReader.Read(out TimeSpan) subtracts Epoch to get 90 minutes back.
                if (valueTimeSpan != null)
                {
                    parameter.Value = SqlReader.Epoch + valueTimeSpan.Value;
                    _command.Parameters.Add(parameter);
                    return;
                }

                Type nullableType = Nullable.GetUnderlyingType(valueType);
                if (nullableType != null && nullableType.IsEnum)
                {
                    parameter.Value = (int?)value;
                    _command.Parameters.Add(parameter);
                    return;
                }

                if (nullableType != null && nullableType == typeof(TimeSpan))
                {
                    var nullableTimeSpan = (TimeSpan?)value;
                    parameter.Value = nullableTimeSpan == null ? (DateTime?)null : SqlReader.Epoch + nullableTimeSpan.Value;
                    _command.Parameters.Add(parameter);
                    return;
                }
            }

            parameter.Value = value;
            _command.Parameters.Add(parameter);
        }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return _command.ExecuteScalar();
        }

        public SqlReader ExecuteReader()
        {
            return new SqlReader(_command.ExecuteReader());
        }

        /// <summary>
        /// Each connection failure is sent to the error reporter with its message and then rethrown
        /// unchanged, so the constructor fails before any command exists.
        /// </summary>
        private void CreateConnection(DatabaseSettings settings)
        {
            try
            {
                _connection = SqlConnectionFactory.CreateConnection(settings);
            }
            catch (SqlConnectionException ex)
            {
                ReportDatabaseError(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Received exception other than {nameof(SqlConnectionException)}! {nameof(SqlConnectionException)} is required in order to provide user-friendly messages.");
                ReportDatabaseError(ex.Message);
                throw;
            }
        }

        private void ReportDatabaseError(string errorMessage)
        {
            if (_dbErrorReporter != null)
            {
                _dbErrorReporter.EnqueueOtherEvent(EventTypeEnum.DatabaseError, errorMessage);
                return;
            }
            
            _log.Error("Could not report DatabaseError: _dbErrorReporter was null");
        }

        /// <summary>
        /// Does nothing unless both options have a value. The column name is concatenated into the
        /// SQL text, so it is accepted only if it is a key of columns; otherwise ArgumentException
        /// is thrown. Ascending order adds no keyword.
        /// </summary>
        public void AppendOrdering(Option<OrderDirection> orderDirection, Option<string> orderByColumn, string table, Dictionary<string, object> columns)
        {
            if (orderDirection.HasValue && orderByColumn.HasValue)
            {
                // Check input
                if (!columns.ContainsKey(orderByColumn.Value))
                {
                    throw new ArgumentException(nameof(orderByColumn));
                }
                Text += " ORDER BY " + table + "." + orderByColumn.Value;

                // Add direction
                if (orderDirection.Value == OrderDirection.Descending)
                {
                    Text += " DESC";
                }
            }
        }

        public void AppendPaging(Option<int> pageSize, Option<int> pageNumber)
        {
            // pageNumber is 1-based: pageSize 20 and pageNumber 3 give LIMIT 20 OFFSET 40. The two
            // parameters are appended last, so every other argument must already be bound.
            if (pageSize.HasValue && pageNumber.HasValue)
            {
                Text += " LIMIT ? OFFSET ?";
                AddParameter(pageSize.Value);
                AddParameter((pageNumber.Value - 1) * pageSize.Value);
            }
        }
    }
}
