/*
 * Creates a SQLite case repository for a case folder, using the database path from CasePaths and
 * the logger given at construction.
 */
using PstViewer.Application;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Storage
{
    public sealed class SqliteCaseRepositoryFactory : ICaseRepositoryFactory
    {
        private readonly IDiagnosticLogger _logger;

        public SqliteCaseRepositoryFactory(IDiagnosticLogger logger)
        {
            _logger = logger;
        }

        public ICaseRepository Create(string caseRoot)
        {
            return new SqliteCaseRepository(CasePaths.Database(caseRoot), _logger);
        }
    }
}
