// Stand-in for the product UI library (UIComponents): how ICP alignment samples the model mesh.
namespace UIComponents;

public enum MeshSamplingMethod
{
    Uniform,
    Stratified,
}
