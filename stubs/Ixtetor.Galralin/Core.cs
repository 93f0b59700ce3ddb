// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: argument checks,
// business exceptions and small extension methods.
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace Ixtetor.Galralin
{
    public static class Check
    {
        public static T NotNull<T>(T value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
            return value;
        }

        public static string NotNullOrWhiteSpace(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"{parameterName} can not be null, empty or white space!", parameterName);
            }
            return value;
        }

        public static string Length(string value, string parameterName, int maxLength, int minLength = 0)
        {
            if (minLength > 0 && (value == null || value.Length < minLength))
            {
                throw new ArgumentException($"{parameterName} length must be equal to or bigger than {minLength}!", parameterName);
            }
            if (value != null && value.Length > maxLength)
            {
                throw new ArgumentException($"{parameterName} length must be equal to or lower than {maxLength}!", parameterName);
            }
            return value;
        }
    }

    /// <summary>An error that the domain expects; Code names it for the caller.</summary>
    public class BusinessException : Exception
    {
        public string Code { get; }

        public BusinessException(string code = null, string message = null, Exception innerException = null)
            : base(message ?? code, innerException)
        {
            Code = code;
        }
    }

    public static class VcpStringExtensions
    {
        /// <summary>The MD5 hash of the string's UTF-8 bytes, as upper-case hex.</summary>
        public static string ToMd5(this string value)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value)));
        }
    }

    public static class VcpEnumerableExtensions
    {
        public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
        {
            return condition ? source.Where(predicate) : source;
        }

        public static IQueryable<T> WhereIf<T>(this IQueryable<T> source, bool condition, Expression<Func<T, bool>> predicate)
        {
            return condition ? source.Where(predicate) : source;
        }
    }
}

namespace Ixtetor.Galralin.Data
{
    public interface IHasExtraProperties
    {
        Dictionary<string, object> ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static object GetProperty(this IHasExtraProperties source, string name)
        {
            return source.ExtraProperties.GetValueOrDefault(name);
        }

        public static TSource SetProperty<TSource>(this TSource source, string name, object value)
            where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }
    }

    /// <summary>Thrown when an entity is saved with a concurrency stamp that is no longer the stored one.</summary>
    public class VcpDbConcurrencyException : Exception
    {
        public VcpDbConcurrencyException(string message) : base(message)
        {
        }
    }
}

namespace Ixtetor.Galralin.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock
    {
        public DateTime Now => DateTime.Now;
    }
}

namespace Ixtetor.Galralin.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Ixtetor.Galralin.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }
}
