using UnityEngine;

namespace Braleno
{
    /// <summary>One frame of pilot input, filled by every active <see cref="IFlightInputSource"/>.</summary>
    public struct FlightInputState
    {
        public float thrust;                 // 0..1 forward throttle
        public float yaw, pitch;             // -1..1
        public bool brake, boost, cruise;    // cruise: toggles on the frame it is pressed
    }

    /// <summary>The keyboard: W thrust, S brake, A/D yaw, arrows pitch, Shift boost, C cruise.</summary>
    public sealed class FlightKeys : MonoBehaviour, IFlightInputSource
    {
        public bool Active => isActiveAndEnabled;

        public void Read(ref FlightInputState s, float dt)
        {
            if (Input.GetKey(KeyCode.W)) s.thrust = 1f;
            s.brake |= Input.GetKey(KeyCode.S);
            s.yaw += (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            s.pitch += (Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
            s.boost |= Input.GetKey(KeyCode.LeftShift);
            s.cruise |= Input.GetKeyDown(KeyCode.C);
        }
    }

    /// <summary>The player's ship «Странник»: throttle, boost and warp cruise along its nose.</summary>
    public sealed class FlightShip : MonoBehaviour
    {
        public float maxSpeed = 600f;        // m/s on full throttle
        public float boostSpeed = 3500f;
        public float cruiseSpeed = 2400f;
        public float accel = 800f;           // m/s²
        public float turnRate = 40f;         // °/s

        public float thrustLevel, boostLevel;
        public bool cruiseMode;
        public float Speed { get; private set; }

        void Update()
        {
            float dt = Time.deltaTime;
            var s = new FlightInputState();
            foreach (var source in GetComponents<IFlightInputSource>())
                if (source.Active) source.Read(ref s, dt);

            if (s.cruise) cruiseMode = !cruiseMode;
            if (s.brake) cruiseMode = false;
            thrustLevel = Mathf.MoveTowards(thrustLevel, s.thrust, dt * 2f);
            boostLevel = Mathf.MoveTowards(boostLevel, s.boost ? 1f : 0f, dt * 2f);
            float target = s.brake ? 0f : cruiseMode ? cruiseSpeed
                : Mathf.Lerp(thrustLevel * maxSpeed, boostSpeed, boostLevel);
            Speed = Mathf.MoveTowards(Speed, target, accel * dt);

            transform.rotation *= Quaternion.Euler(-Mathf.Clamp(s.pitch, -1f, 1f) * turnRate * dt,
                                                   Mathf.Clamp(s.yaw, -1f, 1f) * turnRate * dt, 0f);
            transform.position += transform.forward * (Speed * dt);
        }
    }
}
