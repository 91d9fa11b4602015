// Stand-in for the embedded object database (not the real library): query results and object lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Sqo
{
    public interface ISqoQuery<T> : IEnumerable<T>
    {
        ISqoQuery<T> Where(Expression<Func<T, bool>> predicate);
    }

    public interface IObjectList<T> : IList<T>
    {
    }

    internal class SqoQuery<T> : ISqoQuery<T>
    {
        private readonly List<T> _items;

        internal SqoQuery(List<T> items)
        {
            _items = items;
        }

        public ISqoQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            Func<T, bool> test = predicate.Compile();
            return new SqoQuery<T>(_items.Where(test).ToList());
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class ObjectList<T> : List<T>, IObjectList<T>
    {
        internal ObjectList(IEnumerable<T> items)
            : base(items)
        {
        }
    }
}
