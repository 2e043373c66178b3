using System;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// A message that an operation reports with its result, such as a component that was skipped.
    /// </summary>
    [Serializable]
    public class OperationMessage
    {
        public OperationMessage(OperationMessageCode code, string message)
            : this(code, message, OperationMessageLevel.Information)
        {
        }

        public OperationMessage(OperationMessageCode code, string message, OperationMessageLevel level)
        {
            Code = code;
            Message = message;
            Level = level;
        }

        public OperationMessageCode Code { get; private set; }

        public string Message { get; private set; }

        public OperationMessageLevel Level { get; private set; }
    }

    /// <summary>
    /// The ErrorMessages entry a message was written from; Default for any other text.
    /// </summary>
    public enum OperationMessageCode
    {
        Default,
        _1210108,
        _1210109,
        _1210110,
        _1210113,
        _1210114,
        _1210115,
        _1210116,
        _1210117,
        _1210118,
        _1210119,
        _1210120,
        _1210121,
        _1210122,
        _1210123,
        _1210124
    }

    /// <summary>
    /// How much a message matters to the user.
    /// </summary>
    public enum OperationMessageLevel
    {
        Information,
        Warning
    }
}
