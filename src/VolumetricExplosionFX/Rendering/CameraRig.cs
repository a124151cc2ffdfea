using UnityEngine;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// The flight cameras: the near one the flight camera drives, and a far one behind it when
    /// the game splits the view in two.
    /// </summary>
    internal static class CameraRig
    {
        internal static Camera Near => FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;

        internal static Camera Far
        {
            get
            {
                foreach (Camera c in Camera.allCameras)
                    if (c.name == "Camera 01" && c != Near) return c;
                return null;
            }
        }

        internal static bool IsFlight(Camera cam) => cam != null && (cam == Near || cam == Far);

        /// <summary>
        /// The one camera that should draw something of this size at this point: the near one
        /// while it lies wholly inside the near camera's far plane, the far one wholly beyond
        /// it, and null (either may) when it straddles the plane or there is no far camera.
        /// </summary>
        internal static Camera Pick(Vector3 position, float size)
        {
            Camera near = Near, far = Far;
            if (near == null || far == null) return null;
            float d = Vector3.Distance(near.transform.position, position), edge = near.farClipPlane;
            return d + size < edge ? near : d - size > edge ? far : null;
        }
    }

    internal static class HeroVolume
    {
        /// <summary>
        /// The unit direction to the sun, and how much of the sun the body leaves in view: 0 in
        /// its shadow, 1 in full sun, blended over 2% of the body's radius either side of the
        /// terminator. Without a sun the light comes from straight up.
        /// </summary>
        internal static Vector3 SunDirection(Vector3 worldPoint, CelestialBody body, out float fraction)
        {
            fraction = 1f;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null) return Vector3.up;
            Vector3 dir = (sun.transform.position - worldPoint).normalized;
            if (body == null) return dir;
            Vector3 toBody = body.transform.position - worldPoint;
            float along = Vector3.Dot(toBody, dir);
            // The body lies behind the point as seen from the sun's side, so it hides nothing.
            if (along <= 0f) return dir;
            float miss = (toBody - dir * along).magnitude, radius = (float)body.Radius;
            fraction = Mathf.Clamp01((miss - 0.98f * radius) / (0.04f * radius));
            return dir;
        }
    }
}
