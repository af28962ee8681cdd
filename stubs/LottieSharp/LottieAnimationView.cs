// Stand-in for the LottieSharp package, an animation renderer that no package registry here
// serves. It is an empty element with the members the connect page calls, and draws nothing.
// On Windows, drop this folder from src/Calrivel.csproj and reference the real package instead.
using System;
using System.Windows;

namespace LottieSharp
{
    public class LottieAnimationView : FrameworkElement, IDisposable
    {
        public bool AutoPlay { get; set; }
        public string FileName { get; set; }

        public void UseHardwareAcceleration(bool use)
        {
        }

        public void UseExperimentalHardwareAcceleration(bool use)
        {
        }

        public void PauseAnimation()
        {
        }

        public void CancelAnimation()
        {
        }

        public void RemoveAllAnimatorListeners()
        {
        }

        public void Dispose()
        {
        }
    }
}
