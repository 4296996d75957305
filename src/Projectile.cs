using UnityEngine;

public class Projectile : MonoBehaviour
{
    [Header("Hit")]
    public float hitRadius = 0.3f;
    public float lifetime = 3f;

    Vector3 direction;
    float speed;
    float age = 0f;

    public void Init(Vector3 dir, float moveSpeed)
    {
        direction = dir;
        speed = moveSpeed;
    }

    void Update()
    {
        transform.position += direction * speed * Time.deltaTime;
        age += Time.deltaTime;

        // Hitting the player's cursor rolls the bar back through Gameplay and ends the shot.
        Gameplay game = Gameplay.Instance;
        if (game != null && game.cursor != null && (game.cursor.position - transform.position).magnitude <= hitRadius)
        {
            game.OnPlayerHit();
            Destroy(gameObject);
            return;
        }

        // A missed shot leaves after its lifetime, so shots don't pile up.
        if (age >= lifetime)
        {
            Destroy(gameObject);
        }
    }
}
