// Stand-in of nopCommerce's Nop.Data (repository over linq2db, table/column naming, entity builders,
// Create.TableFor, migrations), written from the plugin's calls. One SQLite database holds everything.
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    /// <summary>
    /// The SQLite connection string of the one database
    /// </summary>
    public class NopDataSettings
    {
        public NopDataSettings(string connectionString)
        {
            ConnectionString = connectionString;
            var folder = Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(connectionString).DataSource));
            Directory.CreateDirectory(folder);
        }

        public string ConnectionString { get; }
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        /// <summary>The table as a linq2db query (LinqToDB's async and update extensions apply)</summary>
        IQueryable<TEntity> Table { get; }

        Task<TEntity> GetByIdAsync(int? id);

        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);

        /// <summary>Inserts the entity and sets its Id. No entity events are published (nothing consumes them).</summary>
        Task InsertAsync(TEntity entity, bool publishEvent = true);

        Task UpdateAsync(TEntity entity, bool publishEvent = true);

        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    /// <summary>
    /// Maps the entity to the table its name compatibility names (else the type name), with Id and exactly the
    /// columns its NopEntityBuilder creates (all properties when it has no builder). The stand-in's own tables
    /// are created when first used.
    /// </summary>
    public class EntityRepository<TEntity> : IRepository<TEntity>, IDisposable where TEntity : BaseEntity
    {
        private static readonly Lazy<MappingSchema> _mappingSchema = new(BuildMappingSchema);
        private static readonly ConcurrentDictionary<string, bool> _createdIn = new();

        private readonly DataContext _dataContext;

        public EntityRepository(NopDataSettings dataSettings)
        {
            _dataContext = new DataContext(new DataOptions()
                .UseSQLite(dataSettings.ConnectionString, SQLiteProvider.Microsoft)
                .UseMappingSchema(_mappingSchema.Value));

            if (typeof(TEntity).Assembly == typeof(EntityRepository<>).Assembly)
                _createdIn.GetOrAdd(dataSettings.ConnectionString, _ =>
                {
                    _dataContext.CreateTable<TEntity>(tableOptions: TableOptions.CreateIfNotExists);
                    return true;
                });
        }

        private static MappingSchema BuildMappingSchema()
        {
            var type = typeof(TEntity);
            var columns = NameCompatibilityManager.GetBuilderColumns(type);
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            builder.HasAttribute(type, new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = columns != null });

            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
            {
                var isId = property.Name == nameof(BaseEntity.Id);
                if (!isId && columns != null && !columns.Contains(property.Name))
                    continue;

                var entity = Expression.Parameter(type, "e");
                builder.HasAttribute(Expression.Lambda(Expression.Property(entity, property), entity),
                    new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name)) { IsPrimaryKey = isId, IsIdentity = isId });
            }

            builder.Build();
            return schema;
        }

        public IQueryable<TEntity> Table => _dataContext.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id)
        {
            return id is > 0 ? await Table.FirstOrDefaultAsync(e => e.Id == id.Value) : null;
        }

        public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
        {
            return await (func?.Invoke(Table) ?? Table).ToListAsync();
        }

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            entity.Id = await _dataContext.InsertWithInt32IdentityAsync(entity);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _dataContext.UpdateAsync(entity);
        }

        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _dataContext.DeleteAsync(entity);
        }

        public void Dispose()
        {
            _dataContext.Dispose();
        }
    }
}

namespace Nop.Data.Mapping
{
    /// <summary>
    /// Table and column names that differ from the entity's type and property names
    /// </summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }

        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>
    /// Reads the INameCompatibility implementations and entity builders found in the loaded assemblies
    /// </summary>
    public static class NameCompatibilityManager
    {
        private static IEnumerable<INameCompatibility> GetCompatibilities()
        {
            return TypeFinder.FindClassesOf(typeof(INameCompatibility)).Select(t => (INameCompatibility)Activator.CreateInstance(t));
        }

        public static string GetTableName(Type type)
        {
            return GetCompatibilities().Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(n => n != null) ?? type.Name;
        }

        public static string GetColumnName(Type type, string propertyName)
        {
            return GetCompatibilities().Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(n => n != null) ?? propertyName;
        }

        /// <summary>The entity's builder, or null when it has none</summary>
        public static IEntityBuilder GetEntityBuilder(Type type)
        {
            var builderType = TypeFinder.FindClassesOf(typeof(NopEntityBuilder<>).MakeGenericType(type)).FirstOrDefault();
            return builderType == null ? null : (IEntityBuilder)Activator.CreateInstance(builderType);
        }

        /// <summary>The names of the columns that the entity's builder creates (before renaming), or null</summary>
        public static IList<string> GetBuilderColumns(Type type)
        {
            var entityBuilder = GetEntityBuilder(type);
            if (entityBuilder == null)
                return null;

            var expression = new CreateTableExpression { TableName = GetTableName(type) };
            entityBuilder.MapEntity(new CreateTableExpressionBuilder(expression, new MigrationContext(null, null, null)));
            return expression.Columns.Select(c => c.Name).ToList();
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

    /// <summary>
    /// Names the columns of an entity's table (the Id column is added by Create.TableFor)
    /// </summary>
    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table: an Id int identity primary key column, then the builder's columns,
        /// named as the name compatibility says
        /// </summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var builder = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            builder.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            NameCompatibilityManager.GetEntityBuilder(type)?.MapEntity(builder);

            foreach (var column in builder.Expression.Columns)
                column.Name = NameCompatibilityManager.GetColumnName(type, column.Name);
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>
    /// A migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff") as the number yyyyMMddHHmmss
    /// </summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(long.Parse(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture)
                .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture), description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    /// <summary>
    /// Runs the migrations of the given assemblies on the SQLite database (FluentMigrator)
    /// </summary>
    public static class NopMigrationRunner
    {
        private static void WithRunner(string connectionString, Assembly[] assemblies, Action<IMigrationRunner> action)
        {
            using var services = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(assemblies).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = services.CreateScope();
            action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
        }

        /// <summary>Applies every migration of the assemblies that is not applied yet</summary>
        public static void Run(string connectionString, params Assembly[] assemblies)
        {
            WithRunner(connectionString, assemblies, runner => runner.MigrateUp());
        }

        /// <summary>Reverts every applied migration of the assemblies (their Down)</summary>
        public static void Revert(string connectionString, params Assembly[] assemblies)
        {
            WithRunner(connectionString, assemblies, runner => runner.MigrateDown(0));
        }
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Finds classes in the loaded assemblies
    /// </summary>
    internal static class TypeFinder
    {
        private static (int AssemblyCount, List<Type> Classes) _classes = (0, new List<Type>());

        /// <summary>The concrete classes of the loaded assemblies, read again when assemblies were loaded since</summary>
        private static List<Type> GetClasses()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
            var cached = _classes;
            if (cached.AssemblyCount == assemblies.Length)
                return cached.Classes;

            var classes = new List<Type>();
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types.Where(t => t != null).ToArray();
                }

                classes.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters));
            }

            _classes = (assemblies.Length, classes);
            return classes;
        }

        public static IEnumerable<Type> FindClassesOf(Type assignableTo)
        {
            return GetClasses().Where(assignableTo.IsAssignableFrom);
        }

        /// <summary>A class by its full name, or by an assembly-qualified name</summary>
        public static Type FindClass(string typeName)
        {
            return Type.GetType(typeName) ?? GetClasses().FirstOrDefault(t => t.FullName == typeName);
        }
    }
}
