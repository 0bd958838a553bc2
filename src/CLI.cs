using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Garroro
{
    /// <summary>
    ///     Marks a static method as a command; names lists its command-line names, e.g. "--cur, --cursor".
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HandlerAttribute : Attribute
    {
        public string Description { get; }
        public string[] Names { get; }

        public HandlerAttribute(string description, string names)
        {
            Description = description;
            Names = names.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    ///     Describes a handler's parameter in the usage listing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class ParameterAttribute : Attribute
    {
        public string Description { get; }

        public ParameterAttribute(string description)
        {
            Description = description;
        }
    }

    /// <summary>
    ///     Runs the commands of a command line through the [Handler] methods of a type.
    /// </summary>
    public class CLI
    {
        private readonly List<(HandlerAttribute Handler, MethodInfo Method)> handlers;
        private readonly Logger logger;

        public CLI(Type type, Logger logger)
        {
            this.logger = logger;
            handlers = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Select(method => (method.GetCustomAttribute<HandlerAttribute>(), method))
                .Where(handler => handler.Item1 is not null)
                .ToList();
        }

        /// <summary>
        ///     Runs the commands left to right. A bad command or parameter, or a handler's own
        ///     exception, is thrown with its message and stops the rest.
        /// </summary>
        public void ProcessCommandLine(string[] args)
        {
            if (args.Length == 0)
            {
                PrintUsage();
            }

            int index = 0;
            while (index < args.Length)
            {
                string name = args[index++];
                if (!name.StartsWith("--"))
                {
                    throw new Exception($"Expected a command instead of \"{name}\".");
                }

                // The words up to the next command are this command's parameters.
                List<string> words = new();
                while (index < args.Length && !args[index].StartsWith("--"))
                {
                    words.Add(args[index++]);
                }

                if (name == "--help")
                {
                    PrintUsage();
                    continue;
                }

                var (_, method) = handlers.FirstOrDefault(handler => handler.Handler.Names.Contains(name));
                if (method is null)
                {
                    throw new Exception($"Unknown command \"{name}\".");
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (words.Count > parameters.Length)
                {
                    throw new Exception($"Too many parameters for {name}.");
                }

                object[] values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (i < words.Count)
                    {
                        values[i] = ParseValue(words[i], parameters[i], name);
                    }
                    else if (parameters[i].HasDefaultValue)
                    {
                        values[i] = parameters[i].DefaultValue;
                    }
                    else
                    {
                        throw new Exception($"Missing parameter \"{parameters[i].Name}\" for {name}.");
                    }
                }

                // The handler's exception is thrown as it is, not wrapped, so its message reaches the user.
                method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, values, null);
            }
        }

        /// <summary>
        ///     Reads a word as a string, a bool (true/false) or an unsigned number, decimal or 0x hex.
        /// </summary>
        private static object ParseValue(string word, ParameterInfo parameter, string name)
        {
            try
            {
                if (parameter.ParameterType == typeof(string))
                {
                    return word;
                }
                if (parameter.ParameterType == typeof(bool))
                {
                    return bool.Parse(word);
                }
                bool hex = word.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                ulong number = ulong.Parse(hex ? word[2..] : word, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture);
                // ChangeType throws an OverflowException where the number does not fit the type.
                return Convert.ChangeType(number, parameter.ParameterType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw new Exception($"Invalid value \"{word}\" for parameter \"{parameter.Name}\" of {name}.");
            }
        }

        private void PrintUsage()
        {
            logger.Note("Usage: DHex --command [parameters] [--command [parameters] ...]");
            foreach (var (handler, method) in handlers)
            {
                logger.Note("");
                logger.Note($"{string.Join(", ", handler.Names)}: {handler.Description}");
                foreach (ParameterInfo parameter in method.GetParameters())
                {
                    string optional = parameter.HasDefaultValue ? $", default {parameter.DefaultValue}" : "";
                    string description = parameter.GetCustomAttribute<ParameterAttribute>()?.Description;
                    logger.Note($"    {parameter.Name} ({parameter.ParameterType.Name}{optional}): {description}");
                }
            }
        }
    }
}
