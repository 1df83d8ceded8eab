/*
 * Mutable container of fifteen float readings, each set and read independently. It holds no logic,
 * so its values are only as valid as the code that fills them.
 */
namespace ELBELIA.Devices
{
    public class RawDspData
    {
        public float AccX { get; set; }

        public float AccY { get; set; }

        public float AccZ { get; set; }

        public float Ax12D { get; set; }

        public float CorX { get; set; }

        public float CorY { get; set; }

        public float CorZ { get; set; }

        public float Lc1 { get; set; }

        public float Lc2 { get; set; }

        public float Lc3 { get; set; }

        public float Lc4 { get; set; }

        public float Ncpw { get; set; }

        public float Nctw { get; set; }

        public float Nupw { get; set; }

        public float Nutw { get; set; }
    }
}
