/*
 * Holds a single float value, Z, as a plain value type.
 */
namespace Welvaren.Cameras.Sizector3D
{
    public struct DataPointFloat3D //世界坐标系中的各种参数
    {
        public float Z;

    }
}
