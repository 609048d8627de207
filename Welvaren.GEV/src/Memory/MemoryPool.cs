/*
 * NewArray takes an array from the stack for its element type and length, or allocates a new one.
 * Recycle pushes an array onto that stack, creating the stack on first use. Stacks are never
 * removed.
 */
using System;
using System.Collections.Generic;

namespace Welvaren.Memory
{
    /// <summary>
    /// Keeps recycled arrays by element type and length, so that buffers of a size in steady use
    /// are allocated once.
    /// </summary>
    public static class MemoryPool
    {
        private static readonly Dictionary<KeyValuePair<Type, int>, Stack<Array>> _arrays = new Dictionary<KeyValuePair<Type, int>, Stack<Array>>();

        public static T[] NewArray<T>(int length)
        {
            lock (_arrays)
            {
                Stack<Array> stack;
                if (_arrays.TryGetValue(new KeyValuePair<Type, int>(typeof(T), length), out stack) && stack.Count > 0)
                {
                    // A reused array keeps its old contents; nothing clears it.
                    return (T[])stack.Pop();
                }
            }
            return new T[length];
        }

        public static void Recycle<T>(T[] array)
        {
            var key = new KeyValuePair<Type, int>(typeof(T), array.Length);
            lock (_arrays)
            {
                Stack<Array> stack;
                if (!_arrays.TryGetValue(key, out stack))
                {
                    stack = new Stack<Array>();
                    _arrays.Add(key, stack);
                }
                // Nothing checks for duplicates: recycling one array twice lets two later NewArray
                // calls return the same array.
                stack.Push(array);
            }
        }
    }
}
