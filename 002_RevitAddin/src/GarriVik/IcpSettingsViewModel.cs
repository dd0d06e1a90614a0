/*
 * A view model for alignment settings bound by the ICP settings popup, with lengths stored in
 * meters, display strings converted to the chosen units, and Revit-unit values scaled by
 * Globals.ScaleMetersToFeet. Every setting field is static, so all instances share the same
 * values, and those values last for the life of the process. A setter raises PropertyChanged only
 * on the instance it is called through, and it also raises it for each computed property derived
 * from it, such as visibility flags and display strings. Reset writes its values through the
 * setters so bound controls refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using UIComponents;

namespace GarriVik
{
    public class IcpSettingsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        #region static props
        /// <summary>
        /// These initializers are the first-run values; Reset later sets NumIterations to 30 rather
        /// than this 50.
        /// </summary>
        private static bool _transformPointCloud = true;
        private static float _percentageOverlap = 0.8f;
        private static int _numIterations = 50;
        private static bool _saveDebugPointClouds = false;
        private static bool _saveDebugMesh = false;
        private static bool _useNormals = true;
        private static bool _restrictSearchDistance = true;
        private static TranslationConstraint _translationConstraint = TranslationConstraint.PerpendicularToZAxis;
        private static RotationConstraint _rotationConstraint = RotationConstraint.AroundZAxis;
        private static MeshSamplingMethod _meshSamplingMethod = MeshSamplingMethod.Uniform;
        private static int _numUniformMeshSamplePoints = 2000;
        /// <summary>
        /// This and the next two lengths are stored in meters.
        /// </summary>
        private static float _meshSamplingVoxelGridSize = 0.15f;
        private static float _minPointSpacing = 0.15f;
        private static float _maxSearchDistance = 2.0f;
        #endregion

        public IcpSettingsViewModel(ColorMapUnits displayUnits)
        {
            // Writes the static field directly without raising PropertyChanged, so any other live
            // instance switches units without notice.
            _displayUnits = displayUnits;
        }


        // display units
        private static ColorMapUnits _displayUnits;
        /// <summary>
        /// Raises the three display strings as well, because each one formats its value with the
        /// current unit and abbreviation.
        /// </summary>
        public ColorMapUnits DisplayUnits
        {
            get
            {
                return _displayUnits;
            }
            set
            {
                _displayUnits = value;
                OnPropertyChanged(nameof(DisplayUnits));
                OnPropertyChanged(nameof(MinPointSpacingDisplay));
                OnPropertyChanged(nameof(MeshSamplingVoxelGridSizeDisplay));
                OnPropertyChanged(nameof(MaxSearchDistanceDisplay));
            }
        }

        // bool to transform point cloud
        public bool TransformPointcloud
        {
            get
            {
                return _transformPointCloud;
            }
            set
            {
                _transformPointCloud = value;
                OnPropertyChanged(nameof(TransformPointcloud));
            }
        }

        // float percentage of overlap
        public float PercentageOverlap
        {
            get
            {
                return _percentageOverlap;
            }
            set
            {
                _percentageOverlap = value;
                OnPropertyChanged(nameof(PercentageOverlap));
            }
        }

        // number of iterations
        public int NumIterations
        {
            get
            {
                return _numIterations;
            }
            set
            {
                _numIterations = value;
                OnPropertyChanged(nameof(NumIterations));
            }
        }

        // save debug point clouds
        public bool SaveDebugPointClouds
        {
            get
            {
                return _saveDebugPointClouds;
            }
            set
            {
                _saveDebugPointClouds = value;
                OnPropertyChanged(nameof(SaveDebugPointClouds));
            }
        }

        // save debug mesh
        public bool SaveDebugMesh
        {
            get
            {
                return _saveDebugMesh;
            }
            set
            {
                _saveDebugMesh = value;
                OnPropertyChanged(nameof(SaveDebugMesh));
            }
        }

        // use normals
        public bool UseNormals
        {
            get
            {
                return _useNormals;
            }
            set
            {
                _useNormals = value;
                OnPropertyChanged(nameof(UseNormals));
            }
        }

        // restrict search distance
        public bool RestrictSearchDistance
        {
            get
            {
                return _restrictSearchDistance;
            }
            set
            {
                _restrictSearchDistance = value;
                OnPropertyChanged(nameof(RestrictSearchDistance));
                // The visibility is derived from the flag, so its change has to be announced too,
                // or the bound panel would not update.
                OnPropertyChanged(nameof(RestrictSearchDistanceVisible));
            }
        }
        /// <summary>
        /// Collapsed rather than Hidden, so the search-distance controls take no layout space while
        /// they are off.
        /// </summary>
        public Visibility RestrictSearchDistanceVisible => RestrictSearchDistance ? Visibility.Visible : Visibility.Collapsed;

        // translation constraint
        public TranslationConstraint TranslationConstraint
        {
            get
            {
                return _translationConstraint;
            }
            set
            {
                _translationConstraint = value;
                OnPropertyChanged(nameof(TranslationConstraint));
            }
        }
        /// <summary>
        /// Enum.GetValues builds a new array on every read, in the order of the underlying values,
        /// to fill the selection list.
        /// </summary>
        public Array TranslationConstraints => Enum.GetValues(typeof(TranslationConstraint));

        // rotation constraint
        public RotationConstraint RotationConstraint
        {
            get
            {
                return _rotationConstraint;
            }
            set
            {
                _rotationConstraint = value;
                OnPropertyChanged(nameof(RotationConstraint));
            }
        }
        public Array RotationConstraints => Enum.GetValues(typeof(RotationConstraint));

        // mesh sampling method
        public MeshSamplingMethod MeshSamplingMethod
        {
            get
            {
                return _meshSamplingMethod;
            }
            set
            {
                _meshSamplingMethod = value;
                OnPropertyChanged(nameof(MeshSamplingMethod));
                // Both visibility properties depend on the method, so both are re-announced.
                OnPropertyChanged(nameof(IsStratifiedMeshSampling));
                OnPropertyChanged(nameof(IsUniformMeshSampling));
            }
        }
        public Array MeshSamplingMethods => Enum.GetValues(typeof(MeshSamplingMethod));
        /// <summary>
        /// At most one sampling panel shows at a time; any value other than Uniform or Stratified
        /// collapses both.
        /// </summary>
        public Visibility IsUniformMeshSampling => MeshSamplingMethod == MeshSamplingMethod.Uniform ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsStratifiedMeshSampling => MeshSamplingMethod == MeshSamplingMethod.Stratified ? Visibility.Visible : Visibility.Collapsed;

        // number of uniform mesh sampling points
        public int NumUniformMeshSamplingPoints
        {
            get
            {
                return _numUniformMeshSamplePoints;
            }
            set
            {
                _numUniformMeshSamplePoints = value;
                OnPropertyChanged(nameof(NumUniformMeshSamplingPoints));
            }
        }

        // mesh sampling voxel grid size
        public float MeshSamplingVoxelGridSize
        {
            get
            {
                return _meshSamplingVoxelGridSize;
            }
            set
            {
                _meshSamplingVoxelGridSize = value;
                OnPropertyChanged(nameof(MeshSamplingVoxelGridSize));
                OnPropertyChanged(nameof(MeshSamplingVoxelGridSizeDisplay));
            }
        }

        /// <summary>
        /// The format "0.##" keeps at most two decimals and drops trailing zeros, so 2.0 shows as
        /// "2" and 0.1524 as "0.15".
        /// </summary>
        public string MeshSamplingVoxelGridSizeDisplay => $"Mesh Sampling Grid Size: {MeshSamplingVoxelGridSize.FromMeters(DisplayUnits):0.##} {DisplayUnits.GetAbbreviation()}";
        /// <summary>
        /// Multiplied in double precision by Globals.ScaleMetersToFeet, then narrowed to float.
        /// </summary>
        public float MeshSamplingVoxelGridSizeRevitUnits => (float)(Globals.ScaleMetersToFeet * MeshSamplingVoxelGridSize);
        // min point spacing
        public float MinPointSpacing
        {
            get
            {
                return _minPointSpacing;
            }
            set
            {
                _minPointSpacing = value;
                OnPropertyChanged(nameof(MinPointSpacing));
                OnPropertyChanged(nameof(MinPointSpacingDisplay));
            }
        }
        public float MinPointSpacingRevitUnits => (float)(Globals.ScaleMetersToFeet * MinPointSpacing);
        public string MinPointSpacingDisplay => $"Min Point Spacing: {MinPointSpacing.FromMeters(DisplayUnits):0.##} {DisplayUnits.GetAbbreviation()}";

        // max search distance
        public float MaxSearchDistance
        {
            get
            {
                return _maxSearchDistance;
            }
            set
            {
                _maxSearchDistance = value;
                OnPropertyChanged(nameof(MaxSearchDistance));
                OnPropertyChanged(nameof(MaxSearchDistanceDisplay));
            }
        }
        public float MaxSearchDistanceRevitUnits => (float)(Globals.ScaleMetersToFeet * MaxSearchDistance);
        public string MaxSearchDistanceDisplay => $"Max Search Distance: {MaxSearchDistance.FromMeters(DisplayUnits):0.##} {DisplayUnits.GetAbbreviation()}";

        /// <summary>
        /// Unlike the settings, this and SuccessfulElements belong to each instance and raise no
        /// change notifications.
        /// </summary>
        public CLI.TriangleMesh Mesh { get; set; }
        public List<Autodesk.Revit.DB.ElementId> SuccessfulElements { get; set; }

        /// <summary>
        /// Puts the shared static settings back to their reset values and raises a change event for
        /// each. SaveDebugMesh and UseNormals are left unchanged.
        /// </summary>
        public void Reset()
        {
            // Each assignment goes through its setter, so PropertyChanged fires for it and for its
            // dependent visibility and display properties.
            TransformPointcloud = true;
            PercentageOverlap = 0.8f;
            NumIterations = 30;
            SaveDebugPointClouds = false;
            RotationConstraint = RotationConstraint.AroundZAxis;
            TranslationConstraint = TranslationConstraint.PerpendicularToZAxis;
            MeshSamplingMethod = MeshSamplingMethod.Uniform;
            MeshSamplingVoxelGridSize = 0.15f;
            NumUniformMeshSamplingPoints = 2000;
            MinPointSpacing = 0.15f;
            MaxSearchDistance = 2.0f;
            RestrictSearchDistance = true;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
