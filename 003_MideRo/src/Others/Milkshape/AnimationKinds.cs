namespace MideRo.Others.Milkshape
{
    /// <summary>
    /// Animation ids are explicit, so the values must match the animation numbering in the model
    /// data. NoAnimation is 0.
    /// </summary>
    public enum AnimationKinds
    {
        Walk = 1,
        Run = 2,
        JumpUp = 3,
        JumpForward = 4,
        Kneel = 5,
        Stand = 6,
        Stand2 = 7,
        Attack1 = 8,
        AttackJump = 9,
        AttackRound = 10,
        Attack2 = 11,
        Attack3 = 12,
        Defend = 13,
        Die = 14,
        Die2 = 15,
        SayYes = 16,
        SayNo = 17,
        Stand3 = 18,
        Whatever = 19,
        StandCombined = 20,
        NoAnimation = 0,

        // The same animations under the names that SkinnedModelData's frame ranges use, in the
        // order of the values above: each range holds that value's frames, and the range that
        // joins Stand and Stand2 (75..110) is StandCombined.
        IdleAnimation = Walk,
        PistolIdle = Run,
        PistolReload = JumpUp,
        Death = JumpForward,
        PistolShoot = Kneel,
        PistolRunning = Stand,
        RunningNoWeapon = Stand2,
        RunningNoWeaponBoostAnimation = StandCombined,
        MachineGunRunning = Attack1,
        MachineGunIdle = AttackJump,
        MachineGunReload = AttackRound,
        MachineGunShoot = Attack2,
        ShotgunRunning = Attack3,
        ShotgunIdle = Defend,
        ShotgunReload = Die,
        ShotgunShoot = Die2,
        FlareRunning = SayYes,
        FlareLightSelect = SayNo,
        FlareShoot = Stand3,
        AISpotPlayer = Whatever
    };
}
