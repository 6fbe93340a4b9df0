namespace Chainwright {public enum BladeState{Rigid,Unlocking,Flexible,Aligning,Locking,Blocked}}
