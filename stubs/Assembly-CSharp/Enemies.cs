// Stand-in for the game's own assembly (Assembly-CSharp): the enemy base class and the enemies the
// plug-in patches, with only the members the plug-in calls. An enemy's Update runs its AI interval
// every AIIntervalTime seconds, as the game's enemies do; the host stand-in calls Update each frame.
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public float AIIntervalTime = 0.2f;
    float updateDestinationInterval;

    public virtual void Update()
    {
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval > 0f) return;
        updateDestinationInterval = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval() { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void OnDestroy() { }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    public void OnTriggerStay(Collider other) { }
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public void OnTriggerStay(Collider other) { }
}

public class NutcrackerEnemyAI : EnemyAI
{
    public override void Update() => base.Update();
    public void FireGunClientRpc() { }
}

public class CrawlerAI : EnemyAI
{
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class SandSpiderAI : EnemyAI
{
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class RedLocustBees : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class JesterAI : EnemyAI
{
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class ForestGiantAI : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class BlobAI : EnemyAI
{
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class CentipedeAI : EnemyAI
{
    public override void Update() => base.Update();
}

public class BushWolfEnemy : EnemyAI
{
    public override void Update() => base.Update();
}

public class SpringManAI : EnemyAI
{
    public override void Update() => base.Update();
}

public class RadMechAI : EnemyAI
{
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        CheckSightForThreat();
    }

    public void CheckSightForThreat() { }
}

public class PufferAI : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class PumaAI : EnemyAI
{
    public override void Update() => base.Update();
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
}

public class DocileLocustBeesAI : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class MouthDogAI : EnemyAI
{
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
}

public class FlowermanAI : EnemyAI
{
    public override void Update() => base.Update();
}

public class ClaySurgeonAI : EnemyAI
{
    public override void OnDestroy() => base.OnDestroy();
}

public class ButlerEnemyAI : EnemyAI
{
    IEnumerator ButlerBlowUpAndPop()
    {
        yield return null;
        Landmine.SpawnExplosion(transform.position, true, 0f, 6f, 30);
    }
}

public class HoarderBugAI : EnemyAI
{
    public static void RefreshGrabbableObjectsInMapList() { }
    bool GrabTargetItemIfClose() => false;
    void GrabItem(NetworkObject item) { }
    void DropItem(NetworkObject dropItemNetworkObject, Vector3 targetFloorPosition, bool droppingInNest = true) { }
}

public class GiantKiwiAI : EnemyAI
{
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        CheckLOSForCreatures();
    }

    void CheckLOSForCreatures() { }
}

public class DoublewingAI : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class BaboonBirdAI : EnemyAI
{
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        DoLOSCheck();
    }

    void DoLOSCheck() { }
}
