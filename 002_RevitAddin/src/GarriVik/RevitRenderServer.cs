/*
 * Draws a CLI renderer's output into one Revit view through DirectContext3D. For each draw pass
 * Revit asks CanExecute, and then RenderScene pushes the current RenderSettings and the Revit
 * camera into the renderer, lets it render, copies one chunk of colored points into a mapped
 * vertex buffer, and flushes that buffer as a point list. The vertex buffer, format and effect are
 * created lazily and reused across frames, and are rebuilt only when the viewport area grows.
 * Model placement is kept as two transforms, combined into one column-major matrix whenever either
 * one changes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Logging;
using System.Linq;
using System.Numerics;

namespace GarriVik {

  public class RevitRenderServer : IDirectContext3DServer {
    /// <summary>
    /// A new GUID for each instance is returned as the server id, so every server registers on its
    /// own.
    /// </summary>
    public System.Guid m_guid;
    public RenderSettings m_renderSettings;
    public CLI.IRenderer m_renderer;

    private VertexBuffer m_pointVertices;
    VertexFormat m_format;
    IndexBuffer m_pointIndices;
    EffectInstance m_effectInstance;
    private ElementId m_viewId;
    private Document m_document;

    private Transform m_metaTransform;
    private Transform m_externalTransform;

    private int m_VertexBufferCapacity;

    private bool m_syncReload;
    public bool SyncReload {
      get => m_syncReload;
      // True stops the renderer's background loading, so RenderScene loads with loadSync; false
      // restarts async loading. Either way, the point cloud renderer's octree priority threshold
      // is reset to 20 times DpiScale, e.g. 30 at DpiScale 1.5.
      internal set {
        m_syncReload = value;
        if( m_syncReload == true ) {
          m_renderer.stopAsyncLoading();
        }
        else {
          m_renderer.startAsyncLoading();
        }
        if( m_renderer is CLI.PointCloudRenderer pc) {
          pc.setOctreeNodePriorityThreshold( m_renderSettings.DpiScale * 20 );
        }
      }
    }

    public void SetRenderer( CLI.IRenderer renderer ) {
      // Swaps only the reference; the model matrix reaches the new renderer only on the next
      // SetTransform or SetMetaTransform.
      m_renderer = renderer;
    }

    /// <summary>
    /// Half-spaces from Revit's current clip planes, rebuilt on each RenderScene that gets past the
    /// pass checks.
    /// </summary>
    public List<CLI.HalfSpace> ClippingVolume { get; private set; } = new();

    public RevitRenderServer( CLI.IRenderer renderer, ElementId viewId, Document doc, RenderSettings renderSettings ) {
      m_guid = System.Guid.NewGuid();
      m_renderSettings = renderSettings;
      m_renderer = renderer;
      m_externalTransform = Transform.Identity;
      m_metaTransform = Transform.Identity;
      m_viewId = viewId;
      // m_pointVertices starts null, so the first frame that reaches the buffer step always
      // allocates.
      m_VertexBufferCapacity = -1;
      m_document = doc;
      m_syncReload = false;
    }

    /// <summary>
    /// Draws only for the one view and document this server was made for, only while that view
    /// shows point clouds, and only when the renderer has content.
    /// </summary>
    public bool CanExecute( View dBView ) {
      if( dBView == null )
        return false;
      if( !EqualityComparer<Document>.Default.Equals( m_document, dBView.Document ) )
        return false;
      if( dBView?.Id != m_viewId )
        return false;
      // Follows the view's hidden flag, the same one RenderSettings.Hidden sets.
      if( dBView.ArePointCloudsHidden ) {
        return false;
      }
      if( m_renderer.empty() )
        return false;

      return true;
    }

    public string GetDescription() {
      return "Quabevel PointStreamServer";
    }

    public string GetName() {
      return "PointStreamServer";
    }

    public System.Guid GetServerId() {
      return m_guid;
    }

    public ExternalServiceId GetServiceId() {
      return ExternalServices.BuiltInExternalServices.DirectContext3DService;
    }

    public string GetApplicationId() {
      return "";
    }

    public string GetSourceId() {
      return "";
    }
    public string GetVendorId() {
      return "IXSANIA";
    }

    public Outline GetBoundingBox( View dBView ) {

      if( m_renderer == null )
        return null;

      CLI.BoundingBox bounds = m_renderer.boundingBox();
      // Converts the renderer's min and max corners to Revit XYZ.
      return new Outline( bounds.mMin.ToXYZ(), bounds.mMax.ToXYZ() );
    }

    public void RenderScene( View dBView, DisplayStyle displayStyle ) {
      try {
				// Skips the frame when Revit cannot draw now or has already interrupted this
				// redraw.
				if( !DrawContext.IsAvailable() || DrawContext.IsInterrupted() )
					return;

				bool doRender = false;
				// Intensity modes and any opacity other than 1 draw in the transparent pass, and
				// every other case draws in the opaque pass, so the scene is drawn in just one of
				// the two. E.g. REAL_COLORS at opacity 0.8 draws only in the transparent pass.
				if( ( m_renderSettings.RenderMode == CLI.RenderMode.SPECTRAL_INTENSITY ||
						  m_renderSettings.RenderMode == CLI.RenderMode.GRAYSCALE_INTENSITY ) ||
						m_renderSettings.Opacity != 1.0 ) {
					doRender = DrawContext.IsTransparentPass();
				}
				else {
					doRender = !DrawContext.IsTransparentPass();
				}
				if( !doRender )
					return;


        Camera camd = DrawContext.GetCamera();
        ProjectionMethod projm = camd.ProjectionMethod;
        CLI.Vector3 eyePos = camd.EyePosition.ToVector3();
        CLI.Vector3 dir = camd.ViewDirection.ToVector3();
        CLI.Vector3 upDir = camd.UpDirection.ToVector3();
        // When on, the override replaces the stored mode for this frame only.
        CLI.RenderMode mode = m_renderSettings.HasRenderModeOverride ? m_renderSettings.RenderModeOverride : m_renderSettings.RenderMode;

        if( m_renderer is CLI.PointCloudRenderer pcr ) {
          // The maximum size scales with DpiScale (5 at 1.0, 10 at 2.0); the relative size turns
          // the percentage into a fraction, so 100 becomes 1.0.
          pcr.setMaxPointSize( 5 * m_renderSettings.DpiScale );
          pcr.setRelativePointSize( 0.01f * m_renderSettings.PointScalePercentage );
          pcr.setTomographicContrast( m_renderSettings.TomographicContrast );
          pcr.UseCloudColorsInTomographicRenderModes = m_renderSettings.UseCloudColorsInTomographicRenderModes;
          pcr.TomographicColor = m_renderSettings.TomographicColor;

          // Visibility goes through IsPointCloudEffectivelyVisible, so isolation overrides each
          // cloud's own flag; clouds missing from the settings get no call here.
          foreach( var kvp in m_renderSettings.PointCloudProperties ) {
            pcr.setPointCloudVisible( kvp.Key, m_renderSettings.IsPointCloudEffectivelyVisible( kvp.Key, kvp.Value ) );
            pcr.setPointCloudUniformColor( kvp.Key, kvp.Value.UniformColor );
            pcr.setPointCloudSelected( kvp.Key, kvp.Value.Selected == true );
          }

          // The color map's blend factor applies only in PASS_FAIL; other modes use 1.0.
          pcr.IntensityBlendFactor = ( mode == CLI.RenderMode.PASS_FAIL ) ? m_renderSettings.CurrentColorMap.IntensityBlendFactor : 1.0f;
          pcr.setDistanceColorMap( m_renderSettings.CurrentColorMap.ColorMap );
          // A symmetric color map uses unsigned distances, an asymmetric one signed distances.
          pcr.setUseSignedDistance( !m_renderSettings.CurrentColorMap.IsSymmetric );
          pcr.setDistanceColorMapRange( (float)m_renderSettings.CurrentColorMap.MinValue, (float)m_renderSettings.CurrentColorMap.MaxValue );
          pcr.setPassFailDistanceRange( (float)m_renderSettings.CurrentColorMap.PassMinValue, (float)m_renderSettings.CurrentColorMap.PassMaxValue );
          pcr.setWarnDistanceRange( (float)m_renderSettings.CurrentColorMap.WarnMinValue, (float)m_renderSettings.CurrentColorMap.WarnMaxValue );
          // Mesh clipping follows the mode as resolved before the UseOriginalColors check below.
          pcr.MeshClippingActive = mode == CLI.RenderMode.PASS_FAIL;

          // UseOriginalColors undoes the pass/fail tinting: the blend goes back to 1, and the
          // stored mode is used even when an override is on, while MeshClippingActive keeps its
          // PASS_FAIL-based value.
          if( m_renderSettings.CurrentColorMap.UseOriginalColors ) {
            pcr.IntensityBlendFactor = 1.0f;
            mode = m_renderSettings.RenderMode;
          }

          // Sent on every frame; a null region explicitly resets the renderer's region.
          if( m_renderSettings.ClippingRegion is not null )
            pcr.setClippingRegion( m_renderSettings.ClippingRegion );
          else
            pcr.resetClippingRegion();
        }
        // These settings apply to any IRenderer, mesh renderers included, using the mode resolved
        // above.
        m_renderer.setRenderMode( mode );
        m_renderer.setBrightness( m_renderSettings.Brightness );
        m_renderer.setContrast( m_renderSettings.Contrast );
        m_renderer.setOpacity( m_renderSettings.Opacity );
        // Revit's clip planes are converted to half-spaces on every frame and kept in
        // ClippingVolume, where other code can read them.
        ClippingVolume = DrawContext.GetClipPlanes().Select( x => x.ToHalfSpace() ).ToList();
        m_renderer.setClippingVolume( ClippingVolume );
        m_renderer.setCameraPose( eyePos, dir, upDir );

        Rectangle view = DrawContext.GetClipRectangle();
        // The viewport comes from Revit's clip rectangle, e.g. Left 10 and Right 810 give a width
        // of 800.
        int width = view.Right - view.Left;
        int height = view.Bottom - view.Top;
        m_renderer.setViewport( view.Left, view.Top, width, height );

        // In orthographic views the point cloud renderer gets both extents and the mesh renderer
        // only the vertical one; other renderer types get no projection update here.
        if( projm == ProjectionMethod.Orthographic ) {
          if( m_renderer is CLI.PointCloudRenderer pc ) {
            pc.setOrthographic( (float)camd.HorizontalExtent, (float)camd.VerticalExtent, (float)camd.NearDistance, (float)camd.FarDistance );
          }
          else if( m_renderer is CLI.MeshRenderer mr ) {
            mr.setOrthographic( (float)camd.VerticalExtent, (float)camd.NearDistance, (float)camd.FarDistance );
          }
        }
        else {
          // The offsets become shifts relative to half the extent, and the vertical field of view
          // comes from half the vertical extent at the target distance. E.g. VerticalExtent 2 and
          // TargetDistance 1 give 2·atan(1) = 90 degrees, and VerticalOffset 0.5 gives yShift 0.5.
          double ar = camd.HorizontalExtent / camd.VerticalExtent;
          double yShift = 2.0 * camd.VerticalOffset / camd.VerticalExtent;
          double xShift = 2.0 * camd.HorizontalOffset / camd.HorizontalExtent;
          double vfov = 2.0 * Math.Atan2( camd.VerticalExtent / 2.0, camd.TargetDistance );
          double degVFov = vfov * 180 / Math.PI;
          m_renderer.setPerspective( (float)degVFov, (float)camd.NearDistance, (float)camd.FarDistance, (float)xShift, (float)yShift );
        }

        // Checks again before the costly load and render steps.
        if( DrawContext.IsInterrupted() )
          return;

        // load fetches + decodes
        if( SyncReload ) {
          m_renderer.loadSync();
        }

        // render might queue async loads
        if( m_renderer.needsRedraw() ) {
          m_renderer.render();
        }
        else {
          // With nothing new to draw, the previous frame's buffer and count are flushed again, so
          // the view still shows the last points.
          Flush();          
          return;
        }

        // map the pointers. This will likely steal from the vertex buffer(s) of the
        // old scene so can cause short stutters in GPU interop mode

        // to reduce the risk of sudden crashes, make sure that the capacity is always the same as the render view dimensions.
        // this is way cheaper than changing the dimensions of the vertex buffer.
        try {
          // Capacity is the viewport area, e.g. 800 × 600 = 480000; the buffers are rebuilt only
          // when this grows, so shrinking the view keeps the larger buffers.
          int newCapacity = width * height;
          if( ( m_pointVertices == null ) || newCapacity > m_VertexBufferCapacity ) {
            m_VertexBufferCapacity = newCapacity;
            m_effectInstance = new EffectInstance( VertexFormatBits.PositionColored );
            m_format = new VertexFormat( VertexFormatBits.PositionColored );
            // Allocated at capacity × 4, the same figure Map uses below.
            m_pointVertices = new VertexBuffer( m_VertexBufferCapacity * 4 );
            // Zero-size index buffer, because Flush draws the points without indices.
            m_pointIndices = new IndexBuffer( 0 );
          }
        }
        catch {
          // rare, whenever the .dll is half-replaced
          return;
        }

        if( DrawContext.IsInterrupted() )
          return;

        // Map, fill and Unmap must stay in this order; the handle from GetMappedHandle is used
        // only while the buffer is mapped.
        m_pointVertices.Map( m_VertexBufferCapacity * 4 );
        // Passes the capacity as the limit and keeps the returned count for Flush.
        m_lastSize = m_renderer.getNextPointChunk( m_pointVertices.GetMappedHandle(), m_VertexBufferCapacity );
        m_pointVertices.Unmap();

        Flush();

        // Rewinds the chunk position so the next frame starts from the first chunk again; only one
        // chunk is drawn per frame.
        m_renderer.resetPointChunkPosition();

      }
      catch( Exception e ) {
        // Failures are reported through LoggingSentry with a fixed key and are not rethrown into
        // Revit's draw call.
        LoggingSentry.CaptureExceptionAndMessageOnce( e, "66734E53-DDE4-4165-9556-81D57A45A280" );
      }
    }

    /// <summary>
    /// Point count from the last getNextPointChunk, kept between frames so Flush can redraw the
    /// previous frame.
    /// </summary>
    private int m_lastSize;
    private void Flush() {
      // A count of zero or less draws nothing, which also covers the time before any frame has
      // filled the buffer.
      if( m_lastSize <= 0 )
        return;

      DrawContext.FlushBuffer(
          m_pointVertices, 
          m_VertexBufferCapacity,
          m_pointIndices,
          -1, // don't declare indices
          m_format, m_effectInstance, PrimitiveType.PointList, 0, m_lastSize );
    }

    /// <summary>
    /// Always true, so Revit calls RenderScene in the transparent pass too; RenderScene itself
    /// picks which pass draws.
    /// </summary>
    public bool UseInTransparentPass( View dBView ) {
      return true;
    }

    public bool UsesHandles() {
      return false;
    }

    void UpdateModelMatrix() {
      try {
        if( m_renderer == null )
          return;

        // renderer wants column-major (OpenGL), revit uses row-major
        Transform tr = m_externalTransform * m_metaTransform;
        Matrix4x4 mm = Matrix4x4.Transpose( tr.ToMatrix() );
        m_renderer.setModelMatrix( mm );
      }
      catch( Exception ex ) {
        LoggingSentry.CaptureExceptionAndMessage( ex );
      }
    }

    /// <summary>
    /// Each setter replaces one factor and sends the combined matrix at once.
    /// </summary>
    internal void SetMetaTransform( Transform transform ) {
      m_metaTransform = transform;
      UpdateModelMatrix();
    }

    internal void SetTransform( Transform transform ) {
      m_externalTransform = transform;
      UpdateModelMatrix();
    }

    /// <summary>
    /// Releases only the Revit buffer and effect objects; the renderer is not disposed here.
    /// </summary>
    public void Dispose() {
      if( m_pointVertices != null )
        m_pointVertices.Dispose();
      if( m_pointIndices != null )
        m_pointIndices.Dispose();
      if( m_effectInstance != null )
        m_effectInstance.Dispose();
    }
  }
}
