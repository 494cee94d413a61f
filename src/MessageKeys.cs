/*
 * Defines string keys as internal constants, so every caller inside the assembly uses one shared
 * spelling of each key.
 */
using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    internal static class MessageKeys
    {
        internal const string ErrorSavingParameters = "ErrorSavingParameters";
        internal const string ErrorLoadingParameters = "ErrorLoadingParameters";
        internal const string Exception = "Exception";
        /// <summary>
        /// Unlike the member name, this value drops the Error prefix, so anything matching on the
        /// string must use InvalidParameter.
        /// </summary>
        internal const string ErrorInvalidParameter = "InvalidParameter";
        internal const string ErrorUpdateFailed = "ErrorUpdateFailed";
        internal const string PromptDeleteChannel = "PromptDeleteChannel";
        internal const string PromptDeleteInitChannel = "PromptDeleteInitChannel";
        internal const string WarningCriticalParameterChanged = "WarningCriticalParameterChanged";
    }
}
