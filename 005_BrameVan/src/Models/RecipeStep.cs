namespace BrameVan.Models;

/// <summary>
/// 配方单步：记录某个检测位置的完整设备参数快照 + 流水线配置
/// 每个步骤对应一个检测位置，包含：
/// - 位移台位姿（XYZT 坐标 + 旋转角度）
/// - 射线源参数（电压、电流、XY 偏移）
/// - 探测器参数（电压、曝光时间）
/// - 可视化流水线（图像处理节点链 + 连接信息）
/// </summary>
public record RecipeStep(
    int StepIndex,                    // 步骤序号（从 0 开始）
    MotionState MotionState,          // 位移台位姿快照
    RaySourceState RaySourceState,    // 射线源参数快照
    DetectorState DetectorState,      // 探测器参数快照
    PipelineModel Pipeline            // 图像处理流水线配置
);
