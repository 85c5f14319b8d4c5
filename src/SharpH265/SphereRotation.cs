/*
 * Parses a sphere rotation SEI payload. It reads a cancel flag and, only when that flag is 0, a
 * persistence flag, six reserved bits and signed 32-bit yaw, pitch and roll values.
 */
using SharpH26X;
using System;

namespace SharpH265
{
    public class SphereRotation : IItuSerializable
    {
        private uint payloadSize;

        private byte sphere_rotation_cancel_flag;
        private byte sphere_rotation_persistence_flag;
        private uint sphere_rotation_reserved_zero_6bits;
        private int yaw_rotation;
        private int pitch_rotation;
        private int roll_rotation;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public SphereRotation(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (!(context is H265Context))
            {
                throw new ArgumentException("Context should be of type H265Context");
            }

            ulong size = 0;

            size += stream.ReadUnsignedInt(size, 1, ref sphere_rotation_cancel_flag, "sphere_rotation_cancel_flag");
            // A cancel flag of 1 ends the read after one bit, leaving the remaining fields unread.
            // Otherwise the payload takes 1 + 1 + 6 + 96 = 104 bits.
            if (sphere_rotation_cancel_flag == 0)
            {
                size += stream.ReadUnsignedInt(size, 1, ref sphere_rotation_persistence_flag, "sphere_rotation_persistence_flag");
                size += stream.ReadUnsignedInt(size, 6, ref sphere_rotation_reserved_zero_6bits, "sphere_rotation_reserved_zero_6bits");

                // Yaw, pitch and roll are read in that order, each as a signed 32-bit value.
                size += stream.ReadSignedInt(size, 32, ref yaw_rotation, "yaw_rotation");
                size += stream.ReadSignedInt(size, 32, ref pitch_rotation, "pitch_rotation");
                size += stream.ReadSignedInt(size, 32, ref roll_rotation, "roll_rotation");
            }

            return size;
        }
    }
}
