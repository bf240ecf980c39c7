/*
 * Constant values for process job and control job messages, grouped as stream numbers, function
 * codes, command names and codes, recipe methods, a material format, error codes and collection
 * event ids.
 */
namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>SEMI E40-derived ProcessJob/ControlJob standard subset.</summary>
public static class SecsGemJobStandard
{
    /// <summary>
    /// Stream 16 carries every function code below except the create object codes, which pair with
    /// stream 14; a code is meaningful only paired with its stream.
    /// </summary>
    public const byte ProcessingManagementStream = 16;
    public const byte ObjectServicesStream = 14;

    public static class Function
    {
        /// <summary>
        /// Each reply code is its request code plus one, for example 5 answered by 6 and 27
        /// answered by 28.
        /// </summary>
        public const byte ProcessJobCommand = 5;
        public const byte ProcessJobCommandAcknowledge = 6;
        public const byte ProcessJobCreateEnhanced = 11;
        public const byte ProcessJobCreateEnhancedAcknowledge = 12;
        public const byte ProcessJobListRequest = 19;
        public const byte ProcessJobListData = 20;
        public const byte ControlJobCommand = 27;
        public const byte ControlJobCommandAcknowledge = 28;
        public const byte CreateObjectRequest = 9;
        public const byte CreateObjectAcknowledge = 10;
    }

    public static class ProcessJobCommandName
    {
        /// <summary>
        /// Process job commands are identified by these text names, whereas control job commands
        /// use the byte codes below.
        /// </summary>
        public const string Start = "START";
        public const string Stop = "STOP";
        public const string Abort = "ABORT";
        public const string Cancel = "CANCEL";
    }

    public static class ControlJobCommandCode
    {
        /// <summary>
        /// The values are sparse rather than a contiguous range, so refer to them by name and not
        /// by position.
        /// </summary>
        public const byte Start = 1;
        public const byte Cancel = 4;
        public const byte Deselect = 5;
        public const byte Stop = 6;
        public const byte Abort = 7;
    }

    public static class RecipeMethod
    {
        public const byte RecipeOnly = 1;
        public const byte RecipeWithVariantParameters = 2;
    }

    public static class MaterialFormat
    {
        public const byte CarrierAndSlot = 13;
    }

    public static class ErrorCode
    {
        /// <summary>
        /// These are uint, while the function and command codes are byte, so they need a conversion
        /// to be compared with those.
        /// </summary>
        public const uint UnknownObjectInstance = 3;
        public const uint InvalidAttributeValue = 7;
        public const uint SyntaxError = 8;
        public const uint ObjectIdentifierInUse = 11;
        public const uint ParametersImproperlySpecified = 12;
    }

    public static class CollectionEvent
    {
        /// <summary>
        /// The two collection event ids sit ten apart: 5100 for process jobs and 5110 for control
        /// jobs.
        /// </summary>
        public const uint ProcessJobStateChangedEventId = 5100;
        public const uint ControlJobStateChangedEventId = 5110;
    }
}
