using System;
using System.Threading.Tasks;
using BrameVan.Hardware.RaySource.Abstractions;

namespace BrameVan.Hardware.RaySource.Services
{
    /// <summary>
    /// 射线源服务接口
    /// 负责射线源初始化、射线控制、参数设置及状态查询
    /// </summary>
    public partial interface IRaySourceService : IDisposable
    {
        // 成员见 IRaySourceService.2.cs | Members are declared once, in IRaySourceService.2.cs
    }
}
