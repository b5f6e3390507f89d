/*
 * Turns a failed HslCommunication OperateResult into a PlcException carrying its message and error
 * code; successful results pass silently.
 */
using BrameVan.Hardware.Plc.Exceptions;

namespace BrameVan.Hardware.PLC.Helpers
{
    public static class PlcHelper
    {
        public static void CheckSuccess(HslCommunication.OperateResult result)
        {
            if(!result.IsSuccess){
                throw new BrameVan.Hardware.Plc.Exceptions.PlcException($"PLC操作失败: {result.Message} (Code: {result.ErrorCode})");
            }
        }
    }
}
