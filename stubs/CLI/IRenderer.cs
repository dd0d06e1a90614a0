// Stand-in for the native point-cloud library (PointStreamCLI): what every renderer (point cloud, mesh, pano) offers.
namespace CLI;

public interface IRenderer : IDisposable
{
    BoundingBox boundingBox();
    bool empty();
    int getNextPointChunk(IntPtr buffer, int capacity);
    void loadSync();
    bool needsRedraw();
    void render();
    void resetPointChunkPosition();
    void setBrightness(float brightness);
    void setCameraPose(Vector3 eye, Vector3 direction, Vector3 up);
    void setClippingVolume(List<HalfSpace> halfSpaces);
    void setContrast(float contrast);
    void setModelMatrix(System.Numerics.Matrix4x4 matrix);
    void setOpacity(float opacity);
    void setPerspective(float verticalFovDegrees, float near, float far, float xShift, float yShift);
    void setRenderMode(RenderMode mode);
    void setViewport(int x, int y, int width, int height);
    void startAsyncLoading();
    void stopAsyncLoading();
}
