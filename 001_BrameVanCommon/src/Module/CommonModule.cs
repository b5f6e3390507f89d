using Prism.Ioc;
using Prism.Modularity;

namespace BrameVan.Common.Module
{
    /// <summary>
    /// 通用模块
    /// </summary>
    public class CommonModule : IModule
    {
        /// <summary>
        /// 模块初始化完成后调用
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        /// <summary>
        /// 向 DI 容器注册类型
        /// </summary>
        /// <param name="containerRegistry">容器注册器</param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
