// Stand-in for the maker's shared library Global: value equality over the public properties.
using System.Linq;

namespace Global.Helpers
{
    /// <summary>
    /// Base class whose instances are equal when the values of their public properties are
    /// </summary>
    public abstract class AutoPropertiesEqualLife
    {
        private object[] Values() => GetType().GetProperties().Select(p => p.GetValue(this)).ToArray();

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && Values().SequenceEqual(((AutoPropertiesEqualLife)obj).Values());
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return Values().Aggregate(17, (hash, value) => hash * 31 + (value?.GetHashCode() ?? 0));
        }
    }
}
