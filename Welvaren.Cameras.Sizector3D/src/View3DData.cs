/*
 * Shared frame data and display settings, read by View3D.ShowView through the static Current
 * instance: dimensions, depth values, interleaved RGBA bytes, Z origin and step, and rotate mode.
 */
using System;
using System.Collections.Generic;

namespace Welvaren.Cameras.Sizector3D
{
    public class View3DData
    {
        public static readonly View3DData Current=new View3DData();
        public bool isHasRGBData = false;
        public int dataWidth;
        public int dataHeight;
        public byte[] dataRGBA;
        public List<byte> dataRGBAList;
        public UInt16[] dataZ;
        /// <summary>
        /// Needs at least width times height entries, read in flat stored order.
        /// </summary>
        public List<UInt16> dataZList=new List<UInt16>();
        public double maxHeightValue;
        public double minHeightValue;
        public double zInc;
        // 旋转速度
        public int rotateSpeed = 3;
        //旋转方式 0-左右   1-上下   2-倾斜
        public int rotateMode = 0;
        //旋转的范围 Y轴  
        public int RotateAmplitude = 5;
        //旋转的方式显示  如 第二区2行2列/Y轴
        public string dataViewStr = "";
        //显示的大小
        public float scale = 1.5f;
        // 3D图倾斜度
        public int dipangle = -15;

    }
}
