namespace Welvaren.Imaging
{
    public interface ICamera
    {
        void GrabContinuous();

        void Open();

        void Open(bool isWait);

        int OpenEx(bool isWait);

        void Close();

        bool IsOpened { get; }
    }

    public interface ISoftTrigger
    {
        void Trigger();
    }

    public interface IRGBColorGain
    {
        double RedGain { get; set; }

        double GreenGain { get; set; }

        double BlueGain { get; set; }

        double OutGain { get; set; }
    }

    /// <summary>
    /// Channels are numbered 0 red, 1 green, 2 blue.
    /// </summary>
    public interface IWhiteBalance : IRGBColorGain
    {
        double3 TotalGain { get; set; }

        bool IncreaseGain(int channel);

        bool DecreaseGain(int channel);

        double GetRawGain(int channel);

        void ResetGain();

        ISmartGainControl CreateSmartGainControl(int channel);
    }

    /// <summary>
    /// Searches one channel's gain step by step: Higher and Lower each apply the next gain, until
    /// IsDone.
    /// </summary>
    public interface ISmartGainControl
    {
        void Reset();

        void Higher();

        void Lower();

        double CurrentValue { get; }

        bool IsDone { get; }
    }
}
