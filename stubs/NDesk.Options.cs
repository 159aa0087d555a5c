// Stand-in for the NDesk.Options command-line parser (OptionSet, OptionException), which is not
// served here. It is not that library: it keeps only the members the Chainer calls and hands the
// parsing on to the served Mono.Options package.
using System;
using System.Collections;
using System.Collections.Generic;

namespace NDesk.Options
{
    /// <summary>
    /// A set of options, filled with Add or a collection initialiser and applied by Parse.
    /// </summary>
    public class OptionSet : IEnumerable<string>
    {
        readonly Mono.Options.OptionSet inner = new Mono.Options.OptionSet();

        /// <summary>
        /// Adds an option. The prototype lists the names split by '|'; a trailing '=' means the
        /// option takes a value ("task="), none means a switch whose action gets a non-null value
        /// when present.
        /// </summary>
        public OptionSet Add(string prototype, string description, Action<string> action)
        {
            inner.Add(prototype, description, action);
            return this;
        }

        /// <summary>
        /// Runs the actions of the options found and returns the words that were not taken.
        /// </summary>
        public List<string> Parse(IEnumerable<string> arguments)
        {
            try
            {
                return inner.Parse(arguments);
            }
            catch (Mono.Options.OptionException e)
            {
                throw new OptionException(e.Message, e);
            }
        }

        /// <summary>
        /// The prototypes of the options, in the order they were added.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            foreach (Mono.Options.Option option in inner)
            {
                yield return option.Prototype;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Thrown by OptionSet.Parse when the command line does not fit the options, for example
    /// when an option's required value is missing.
    /// </summary>
    public class OptionException : Exception
    {
        public OptionException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
