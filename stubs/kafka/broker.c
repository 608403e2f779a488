/* Stand-in Kafka broker for tests: librdkafka's own mock cluster on 127.0.0.1. Usage: broker TOPIC.
   Prints its bootstrap address on the first line, then each message that reaches TOPIC, one a line. */
#include <stdio.h>
#include <librdkafka/rdkafka.h>
#include <librdkafka/rdkafka_mock.h>

int main(int argc, char **argv)
{
    char error[512];
    if (argc != 2) {
        fprintf(stderr, "usage: %s TOPIC\n", argv[0]);
        return 2;
    }
    rd_kafka_t *host = rd_kafka_new(RD_KAFKA_PRODUCER, rd_kafka_conf_new(), error, sizeof error);
    rd_kafka_mock_cluster_t *cluster = host ? rd_kafka_mock_cluster_new(host, 1) : NULL;
    if (!cluster || rd_kafka_mock_topic_create(cluster, argv[1], 1, 1)) {
        fprintf(stderr, "mock cluster failed: %s\n", error);
        return 1;
    }
    const char *bootstraps = rd_kafka_mock_cluster_bootstraps(cluster);
    printf("%s\n", bootstraps);
    fflush(stdout);

    rd_kafka_conf_t *conf = rd_kafka_conf_new();
    rd_kafka_conf_set(conf, "bootstrap.servers", bootstraps, error, sizeof error);
    rd_kafka_conf_set(conf, "group.id", "broker-stand-in", error, sizeof error);
    rd_kafka_t *consumer = rd_kafka_new(RD_KAFKA_CONSUMER, conf, error, sizeof error);
    rd_kafka_topic_partition_list_t *partitions = rd_kafka_topic_partition_list_new(1);
    rd_kafka_topic_partition_list_add(partitions, argv[1], 0)->offset = RD_KAFKA_OFFSET_BEGINNING;
    rd_kafka_assign(consumer, partitions);
    for (;;) {
        rd_kafka_message_t *message = rd_kafka_consumer_poll(consumer, 500);
        if (!message)
            continue;
        if (!message->err) {
            printf("%.*s\n", (int)message->len, (const char *)message->payload);
            fflush(stdout);
        }
        rd_kafka_message_destroy(message);
    }
}
