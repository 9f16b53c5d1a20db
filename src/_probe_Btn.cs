namespace SlingMod { enum Btn { Trigger } }  // temporary probe, deleted by whoever writes the real Btn
