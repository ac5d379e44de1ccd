/*
 * Declares an empty class in the queue repositories' Dapper namespace.
 */
using System.Data.SqlClient;
using Dapper;
using CaldeDor;
using CaldeDor.Exceptions;

namespace CaldeDor.Repositories.Queues.Dapper
{
    class NamespaceDoc
    {
    }
}
