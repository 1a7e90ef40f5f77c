/*
 * Holds one vehicle's state: its identity, pose, driver and weapon inputs, towed boxes, type,
 * health and a prediction id. It also builds the starting state for a new vehicle.
 */
using Elbevo.Core.ECS.Components.General;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using System.Numerics;

namespace Elbevo.Core.ECS.Entities
{
    public partial struct VehicleState : IEntity
    {
        public byte _id { get; set; }
        public Vector3 _position;
        public float _rotationBottom;
        public Vector2 _rotationTop;
        public byte _buddyId;

        public float _throttle;
        public float _steering;
        public float _turretInput;
        public float _gunInput;

        public byte _towedBoxId0;
        public byte _towedBoxId1;

        public VehicleType _type;
        public short _health;

        public PredictionId _predictionId { get; set; }

        /// <summary>
        /// Only the id, health 300, origin position and Tank type are set; every other field,
        /// including the towed box ids and the inputs, starts at zero.
        /// </summary>
        public static VehicleState GetInitVehicleState(byte id)
        {
            return new VehicleState()
            {
                _id = id,
                _health = 300,
                _position = Vector3.Zero,
                _type = VehicleType.Tank,
            };
        }
    }
}
