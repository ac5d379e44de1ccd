/*
 * Declares an empty class in the repositories' Dapper namespace.
 */
using System.Data.SqlClient;
using Dapper;
using CaldeDor.Exceptions;
using CaldeDor.Extensions;

namespace CaldeDor.Repositories.Dapper
{
    class NamespaceDoc
    {
    }
}
