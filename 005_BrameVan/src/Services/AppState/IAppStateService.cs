using BrameVan.Models;

namespace BrameVan.Services.AppState;

/// <summary>
/// 全局机器状态：运动、射线源、探测器、系统、相机、联动视图与配方执行
/// The machine's state in one place: motion, ray source, detector, system, camera, linked view, recipe run
/// </summary>
public interface IAppStateService
{
    MotionState MotionState { get; }
    RaySourceState RaySourceState { get; }
    DetectorState DetectorState { get; }
    SystemState SystemState { get; }
    CameraState CameraState { get; }
    CalibrationMatrix? CalibrationMatrix { get; }
    LinkedViewState LinkedViewState { get; }
    RecipeExecutionState RecipeExecutionState { get; }
    BrameVan.Hardware.Detector.Abstractions.ImageCapturedEventArgs? LatestDetectorFrame { get; }

    event EventHandler<StateChangedEventArgs<MotionState>>? MotionStateChanged;
    event EventHandler<StateChangedEventArgs<RaySourceState>>? RaySourceStateChanged;
    event EventHandler<StateChangedEventArgs<DetectorState>>? DetectorStateChanged;
    event EventHandler<StateChangedEventArgs<SystemState>>? SystemStateChanged;
    event EventHandler<StateChangedEventArgs<CameraState>>? CameraStateChanged;
    event EventHandler<StateChangedEventArgs<LinkedViewState>>? LinkedViewStateChanged;
    event EventHandler<StateChangedEventArgs<RecipeExecutionState>>? RecipeExecutionStateChanged;
    event EventHandler<LinkedViewRequestEventArgs>? LinkedViewRequested;

    void UpdateMotionState(MotionState newState);
    void UpdateRaySourceState(RaySourceState newState);
    void UpdateDetectorState(DetectorState newState);
    void UpdateSystemState(SystemState newState);
    void UpdateCameraState(CameraState newState);
    void UpdateCalibrationMatrix(CalibrationMatrix newMatrix);
    void UpdateLinkedViewState(LinkedViewState newState);
    void UpdateRecipeExecutionState(RecipeExecutionState newState);
    void RequestLinkedView(double pixelX, double pixelY);
}
