/*
 * Converts a vehicle to and from its network snapshot model and decides whether two states differ
 * enough to matter. IsDifferent compares identity, health, type and towed boxes exactly, and
 * motion and input values within a small tolerance. CreateSnapshot copies ten fields into a
 * VehicleModel, and ApplyDeltaSnapshot writes the same ten back.
 */
using Elbevo.Core.ECS.Components.General;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using System;
using System.Numerics;

namespace Elbevo.Core.ECS.Entities
{
    public partial struct VehicleState
    {
        public static VehicleState GetDefault()
        {
            return default;
        }

        public bool IsDifferent(VehicleState other)
        {
            if (this._id != other._id) return true;
            if (this._buddyId != other._buddyId) return true;
            if (this._health != other._health) return true;
            if (this._type != other._type) return true;
            if (this._towedBoxId0 != other._towedBoxId0) return true;
            if (this._towedBoxId1 != other._towedBoxId1) return true;

            // Vectors are compared by squared length, so 0.0004 means a distance of 0.02: a
            // position shift of 0.015 gives 0.000225 and counts as unchanged.
            if ((_position - other._position).LengthSquared() > 0.0004f) return true;
            if ((_rotationTop - other._rotationTop).LengthSquared() > 0.0004f) return true;
            // Scalars use the threshold directly, so a change must exceed 0.0004 itself, a far
            // tighter bound than the one the vectors get.
            if (MathF.Abs(_rotationBottom - other._rotationBottom) > 0.0004f) return true;
            if (MathF.Abs(_throttle - other._throttle) > 0.0004f) return true;
            if (MathF.Abs(_steering - other._steering) > 0.0004f) return true;

            return false;
        }

        #region Snapshot
        public VehicleModel CreateSnapshot()
        {
            VehicleModel snapshot = new VehicleModel()
            {
                _id = this._id,
                _health = this._health,
                _buddyId = this._buddyId,
                _position = this._position,
                _rotationBottom = this._rotationBottom,
                _rotationTop = this._rotationTop,
                _throttle = this._throttle,
                _steering = this._steering,
                _towedBoxId0 = this._towedBoxId0,
                _towedBoxId1 = this._towedBoxId1,
            };
            return snapshot;
        }

        /// <summary>
        /// Overwrites every field the snapshot carries; _type, _turretInput, _gunInput and
        /// _predictionId are not in the model and keep their current values.
        /// </summary>
        public void ApplyDeltaSnapshot(VehicleModel data)
        {
            _id = data._id;
            _health = data._health;
            _buddyId = data._buddyId;
            _position = data._position;
            _rotationBottom = data._rotationBottom;
            _rotationTop = data._rotationTop;
            _throttle = data._throttle;
            _steering = data._steering;
            _towedBoxId0 = data._towedBoxId0;
            _towedBoxId1 = data._towedBoxId1;
        }
        #endregion
    }
}
